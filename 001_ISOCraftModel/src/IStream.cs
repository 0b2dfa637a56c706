/*
 * Stream base type that adds Stop, which staging callbacks call to halt reading once an export is
 * stopped.
 */
using System.IO;

namespace ISOCraft.Model
{
    public abstract class IStream : Stream
    {
        public abstract void Stop();
    }
}
