using System;

namespace ISOCraft.Android.Utils
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Java's Throwable.printStackTrace for .NET exceptions: the exception and its stack trace
        /// go to standard error.
        /// </summary>
        public static void PrintStackTrace(this Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }
}
