/*
 * Builds an ISO 9660 image from the tree of an ISODisk using DiscUtils' CDBuilder. ImportFiles
 * first counts and then adds local files and folders under an ISOFile directory. ExportImage
 * creates the output file, copies any boot image from the source image, and stages every entry
 * into the builder while skipping removed paths and applying renames. Build then pulls the data
 * from the staged streams. A volatile stop flag is read by the loops and by the per-stream
 * progress callbacks. Staged streams are kept in a list and closed in the finally block once Build
 * has read them.
 */
using DiscUtils.Iso9660;
using DiscUtils.Streams;
using ISOCraft.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace ISOCraft.Model
{
    public class ISOCreator
    {

        /// <summary>
        /// Progress payload in bytes. Import and staging events report the full length as both
        /// Position and Length, because a whole entry is added at once.
        /// </summary>
        public class EventFileProgressArgs
        {
            public ISOFile ISOFile { get; set; }
            public long Position { get; set; }
            public long Length { get; set; }
        }


        private static int WRITE_BUFFER_SIZE = 131072;
        private static int READ_BUFFER_SIZE = 131072;

        /// <summary>
        /// Starts as true so IsStopped reads true before any run. Each operation sets it false at
        /// the start and back to true at the end. Volatile makes a Stop call from another thread
        /// visible to the running loops.
        /// </summary>
        private volatile bool stop = true;
        /// <summary>
        /// Closed after Build, since a stream is closed by its callback only once fully read.
        /// </summary>
        private List<Stream> stagedStreams = new List<Stream>();

        public ISODisk Disk { get; private set; }

        public IFile OutputFile { get; set; }
        public IFile OutputDir { get; set; }
        public String Filename { get; set; }
        [DefaultValue(ISOStatus.NONE)]
        public ISOStatus Status { get; private set; }

        public event EventHandler<ISOCreator.ISOStatus> OnStatusChangeListener;
        public event EventHandler<EventFileProgressArgs> OnImportFileProgressChangeListener;
        public event EventHandler<EventFileProgressArgs> OnStagingFileProgressChangeListener;
        public event EventHandler<EventFileProgressArgs> OnExportFileProgressChangeListener;


        public enum ISOStatus
        {
            IMPORT_STARTED,
            IMPORT_FINISHED,
            EXPORT_STARTED,
            EXPORT_FINISHED,
            STAGING_STARTED,
            STAGING_FINISHED,
            NONE
        }

        public bool IsStopped
        {
            get { return stop; }
        }

        public ISOCreator(ISODisk disk)
        {
            this.Disk = disk;
        }

        public void Stop()
        {
            this.stop = true;
        }

        /// <summary>
        /// Counts every entry before adding any, so that FilesImported against FilesToImport gives
        /// overall progress. Status events are raised synchronously on the calling thread.
        /// </summary>
        public void ImportFiles(IFile[] files, ISOFile CurrDir)
        {
            this.stop = false;
            FilesImported = 0;
            this.Status = ISOStatus.IMPORT_STARTED;
            if (OnStatusChangeListener != null)
            {
                this.OnStatusChangeListener.Invoke(this, Status);
            }

            FilesToImport = 0;
            for (int i = 0; i < files.Length; i++)
            {
                FilesToImport = FilesToImport + GetFiles(files[i]);
            }

            ImportFiles(CurrDir, files);

            // Reset even after an early Stop, so IsStopped is true once the method returns.
            this.stop = true;
            this.Status = ISOStatus.IMPORT_FINISHED;
            if (OnStatusChangeListener != null)
            {
                this.OnStatusChangeListener.Invoke(this, Status);
            }
        }


        /// <summary>
        /// Each source entry is wrapped in a new ISOFile and added to dir, where Add may rename it
        /// on a name clash. Directories are then filled from their own listing, depth first. Stop
        /// is checked before each entry, so a stopped import keeps the entries already added.
        /// </summary>
        private void ImportFiles(ISOFile dir, IFile[] filesToImport)
        {
            for (int i = 0; i < filesToImport.Length; i++)
            {
                if (stop)
                {
                    break;
                }

                ISOFile added = new ISOFile(filesToImport[i], null, filesToImport[i].IsDirectory());
                dir.Add(added);
                FilesImported++;
                if (OnImportFileProgressChangeListener != null)
                {
                    OnImportFileProgressChangeListener.Invoke(this, new EventFileProgressArgs()
                    {
                        ISOFile = added,
                        Position = added.Length(),
                        Length = added.Length(),
                    });
                }
                if (added.IsDirectory)
                {
                    ImportFiles(added, filesToImport[i].ListFiles());
                }
            }
        }


        public int FilesImported { get; private set; }
        public int FilesStaged { get; private set; }
        public int FilesExported { get; private set; }

        public int FilesToImport { get; private set; }

        /// <summary>
        /// Counts the entry itself plus everything below it, directories included. A folder holding
        /// two files gives 3.
        /// </summary>
        private int GetFiles(IFile file)
        {
            int numFiles = 1;
            if (file.IsDirectory())
            {
                foreach (IFile subFiles in file.ListFiles())
                {
                    numFiles += GetFiles(subFiles);
                }
            }
            return numFiles;
        }

        public void ExportImage(Boolean useJoliet)
        {
            this.stop = false;
            // Only OutputDir is checked here. Filename goes straight into CreateFile.
            if (OutputDir == null)
            {
                throw new Exception("Need to set an output file");
            }
            // The output file is created, truncating any existing one, before staging starts.
            SetOutputFile();

            this.Status = ISOStatus.EXPORT_STARTED;
            if (OnStatusChangeListener != null)
            {
                this.OnStatusChangeListener.Invoke(this, Status);
            }

            Stream outputISO = null;
            Stream bootStream = null;
            try
            {
                CDBuilder builder = new CDBuilder();
                builder.UseJoliet = useJoliet;
                builder.VolumeIdentifier = Disk.VolumeLabel;

                // A boot image is copied only from an opened source image, keeping its emulation
                // mode and load segment.
                if (Disk.Exists && Disk.GetReader().HasBootImage)
                {
                    bootStream = Disk.GetReader().OpenBootImage();
                    builder.SetBootImage(bootStream, Disk.GetReader().BootEmulation, Disk.GetReader().BootLoadSegment);
                }

                FilesExported = 0;
                FilesStaged = 0;
                //Stage
                StageFiles(builder, Disk.RootDir, "");

                // The output stream is opened only after staging, because Build reads every staged
                // stream while it writes.
                outputISO = OutputFile.GetOutputStream(WRITE_BUFFER_SIZE);
                builder.Build(outputISO);

                outputISO.Flush();

                //Delete file as it wasnt successfully created, once it is no longer open
                if (this.stop)
                {
                    // The stream is closed first, so the file is no longer open when it is
                    // deleted. The finally block closes it again.
                    outputISO.Close();
                    OutputFile.Delete();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on success, after a stop and after an exception, so EXPORT_FINISHED is
                // always reported.
                this.Status = ISOStatus.EXPORT_FINISHED;
                if (OnStatusChangeListener != null)
                {
                    this.OnStatusChangeListener.Invoke(this, Status);
                }

                this.stop = true;
                if (outputISO != null)
                {
                    outputISO.Close();
                }
                if (bootStream != null)
                {
                    bootStream.Close();
                }
                // Build has finished reading by now, so every staged stream is closed here. The
                // list is cleared so the next export starts empty.
                foreach (Stream stagedStream in stagedStreams)
                {
                    stagedStream.Close();
                }
                stagedStreams.Clear();
            }
        }

        private void SetOutputFile()
        {
            OutputFile = OutputDir.CreateFile(Filename);
        }

        /// <summary>
        /// An image path in FilesToRemove skips the entry together with its whole subtree. The root
        /// adds no directory and passes "" down, so a root-level file "a.txt" is staged as "a.txt".
        /// </summary>
        private void StageFiles(CDBuilder builder, ISOFile isoFile, String currDirPath)
        {
            // For the root, currDirPath is "".
            if (stop)
            {
                return;
            }
            if (Disk.FilesToRemove.Contains(isoFile.IsoFilePath))
            {
                return;
            }
            if (isoFile.IsDirectory)
            {
                string dirPath = "";
                if (isoFile != Disk.RootDir)
                {
                    string filename = isoFile.Name;
                    if (isoFile.Path != null && Disk.FilesToRename.ContainsKey(isoFile.Path))
                    {
                        filename = Disk.FilesToRename[isoFile.Path];
                    }

                    // A root-level directory "docs" becomes "\docs", and a file inside it becomes
                    // "\docs\a.txt".
                    dirPath = currDirPath + ISODisk.DirectorySeparator + filename;

                    builder.AddDirectory(dirPath);
                }

                foreach (ISOFile subfile in isoFile.Children)
                {
                    if (stop)
                    {
                        break;
                    }
                    StageFiles(builder, subfile, dirPath);
                }
            }
            else
            {
                string fileName = isoFile.Name;
                if (Disk.FilesToRename.ContainsKey(isoFile.Path))
                {
                    fileName = Disk.FilesToRename[isoFile.Path];
                }
                if (!currDirPath.Equals(""))
                {
                    fileName = currDirPath + ISODisk.DirectorySeparator + fileName;
                }

                // Guards against counting the same file twice in FilesExported if the callback
                // reports the end position more than once.
                bool done = false;
                if (OnStagingFileProgressChangeListener != null)
                {
                    OnStagingFileProgressChangeListener.Invoke(this, new EventFileProgressArgs()
                    {
                        ISOFile = isoFile,
                        Position = isoFile.Length(),
                        Length = isoFile.Length(),
                    });
                }
                // This callback fires as the builder reads the stream. It forwards export
                // progress, halts the stream after a Stop, and closes it at the end. Entries read
                // from the source image are opened through ISODisk and never receive this
                // callback.
                Stream inputStream = isoFile.GetInputStream(READ_BUFFER_SIZE, (stream, position, length) =>
                {
                    EventFileProgressArgs args = new EventFileProgressArgs()
                    {
                        ISOFile = isoFile,
                        Position = position,
                        Length = length
                    };

                    if (OnExportFileProgressChangeListener != null)
                    {
                        OnExportFileProgressChangeListener.Invoke(this, args);
                    }
                    if (stop)
                    {
                        stream.Stop();
                    }
                    if (args.Position == args.Length && !done)
                    {
                        done = true;
                        this.FilesExported++;
                        stream.Close();
                    }
                });
                // The builder keeps the stream and reads it later in Build, so it must stay open
                // until the finally block in ExportImage.
                builder.AddFile(fileName, inputStream);
                stagedStreams.Add(inputStream);
                FilesStaged++;
            }
        }
    }
}
