/*
 * Copies an ISOFile subtree from an ISODisk into a directory. The root becomes a folder named
 * after the disk's file name without its extension. Files are copied in chunks with a progress
 * event after each chunk, and Stop ends the copy between chunks and between entries. Every entry
 * name is checked before anything is created, so a name with separators or a rooted path cannot
 * write outside the target directory.
 */
using DiscUtils.Iso9660;
using ISOCraft.Model;
using ISOCraft.Utils;
using System;
using System.IO;

namespace ISOCraft.Model
{
    public class ISOExtractor
    {
        public enum ExtractorStatus
        {
            EXTRACT_STARTED,
            EXTRACT_FINISHED
        }

        private static int WRITE_BUFFER_SIZE = 131072;
        private static int READ_BUFFER_SIZE = 131072;

        private bool stop = false;
        private ExtractorStatus Status;

        public bool IsStopped
        {
            get { return stop; }
        }

        public ISODisk Disk { get; private set; }

        public event EventHandler<ISOExtractor.ExtractorStatus> OnStatusChangeListener;
        public event EventHandler<ISOCreator.EventFileProgressArgs> OnExtractFileProgressChangeListener;

        public int FilesExtracted { get; private set; }
        public int FilesToExtract { get; private set; }

        public ISOExtractor(ISODisk disk)
        {
            this.Disk = disk;
        }

        public void Stop()
        {
            this.stop = true;
        }

        public void Extract(ISOFile isoFile, IFile dir)
        {
            this.stop = false;
            this.Status = ExtractorStatus.EXTRACT_STARTED;
            if (OnStatusChangeListener != null)
            {
                this.OnStatusChangeListener.Invoke(this, Status);
            }

            FilesExtracted = 0;
            // Counts only files, matching FilesExtracted, which goes up once per file.
            FilesToExtract = Disk.GetFiles(isoFile); 
            
            ExtractRec(isoFile, dir);

            this.Status = ExtractorStatus.EXTRACT_FINISHED;
            if (OnStatusChangeListener != null)
            {
                this.OnStatusChangeListener.Invoke(this, Status);
            }

            // An exception thrown below skips the finish event and this reset.
            this.stop = true;
        }

        private void ExtractRec(ISOFile isoFile, IFile dir)
        {
            if (stop)
            {
                return;
            }
            if (isoFile.IsDirectory)
            {
                string dirName = isoFile.Name;
                if (isoFile == Disk.RootDir)
                {
                    // The root's name is the separator, so the folder name comes from the disk's
                    // Filename instead.
                    dirName = FileUtils.GetBasenameWithoutExtension(Disk.Filename);
                }
                IFile subdir = dir.CreateDirectory(CheckEntryName(dirName));
                foreach (ISOFile subFiles in isoFile.Children)
                {
                    if (stop)
                    {
                        break;
                    }
                    ExtractRec(subFiles, subdir);
                }
            }
            else
            {
                // GetFormattedName drops one trailing dot, so "README." becomes "README".
                string filename = isoFile.GetFormattedName();
                IFile outputFile = dir.CreateFile(CheckEntryName(filename));
                using Stream inputStream = isoFile.GetInputStream();
                using Stream os = outputFile.GetOutputStream();
                byte[] buffer = new byte[READ_BUFFER_SIZE];
                int length;
                long position = 0;
                // Stop is checked before each read. A file stopped partway stays partly written
                // and is still counted in FilesExtracted.
                while (!stop && (length = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    os.Write(buffer, 0, length);
                    position += length;
                    ISOCreator.EventFileProgressArgs args = new ISOCreator.EventFileProgressArgs()
                    {
                        ISOFile = isoFile,
                        Position = position,
                        Length = inputStream.Length,
                    };
                    if (OnExtractFileProgressChangeListener != null)
                    {
                        OnExtractFileProgressChangeListener.Invoke(this, args);
                    }
                }
                os.Flush();
                os.Close();
                inputStream.Close();

                FilesExtracted++;
            }
        }

        /// <summary>
        /// Rejects null or empty names, names made only of dots and spaces such as ".." or ". ",
        /// names holding any separator or volume character, and rooted names. The
        /// InvalidDataException stops the whole extraction.
        /// </summary>
        private static string CheckEntryName(string name)
        {
            if (string.IsNullOrEmpty(name)
                || name.TrimEnd('.', ' ').Length == 0
                || name.IndexOfAny(new[] { '/', '\\', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar }) >= 0
                || Path.IsPathRooted(name))
            {
                throw new InvalidDataException("Invalid entry name in image: " + name);
            }
            return name;
        }
    }
}
