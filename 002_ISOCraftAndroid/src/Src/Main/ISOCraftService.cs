using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using ISOCraft.Android.Src.Settings;
using ISOCraft.Android.Utils;
using ISOCraft.Model;

namespace ISOCraft.Android.Src.Main
{
    /// <summary>
    /// Runs the import, export and extraction jobs off the UI thread, one at a time, for the bound
    /// activity. Each job reports through the listeners of its creator or extractor.
    /// </summary>
    [Service]
    public class ISOCraftService : Service
    {
        private bool running;

        public override IBinder OnBind(Intent intent)
        {
            return new ISOCraftBinder(this);
        }

        public bool ImportFiles(ISOCreator creator, IFile[] files, ISOFile dir)
        {
            return Start(() => creator.ImportFiles(files, dir));
        }

        public bool ExportImage(ISOCreator creator)
        {
            return Start(() => creator.ExportImage(ISOSettings.getInstance().GetUseJoliet()));
        }

        public bool ExtractImage(ISOExtractor extractor, IFile dir, ISOFile file)
        {
            return Start(() => extractor.Extract(file, dir));
        }

        /// <summary>
        /// Returns false at once while another job runs.
        /// </summary>
        private bool Start(System.Action job)
        {
            lock (this)
            {
                if (running)
                {
                    return false;
                }
                running = true;
            }
            Task.Run(() =>
            {
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    e.PrintStackTrace();
                }
                finally
                {
                    running = false;
                }
            });
            return true;
        }

        public class ISOCraftBinder : Binder
        {
            private readonly ISOCraftService service;

            public ISOCraftBinder(ISOCraftService service)
            {
                this.service = service;
            }

            public ISOCraftService GetService()
            {
                return service;
            }
        }
    }
}
