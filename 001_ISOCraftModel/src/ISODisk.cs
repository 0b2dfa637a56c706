/*
 * Models an ISO image being edited. It is either a new empty disk or one opened with a DiscUtils
 * CDReader on a stream that stays open until Close. Edits are recorded rather than applied:
 * FilesToRemove holds image paths to drop, and FilesToRename maps an image path to its new last
 * name. ISOFile, ISOCreator and the size calculation all read these two collections. Methods that
 * use the shared reader are marked Synchronized, so callers on different threads take turns on one
 * lock per instance.
 */
using DiscUtils;
using DiscUtils.Iso9660;
using ISOCraft.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ISOCraft.Model
{
    public class ISODisk
    {
        public const string DirectorySeparator = "\\"; //used this instead of File.separator due to ISO format is Windows

        /// <summary>
        /// Keys are image paths after fixName, such as "\DOCS\A.TXT" with no ";1" suffix.
        /// </summary>
        internal HashSet<String> FilesToRemove = new HashSet<string>();
        /// <summary>
        /// The value is only the new final segment of the path, never a full path.
        /// </summary>
        internal Dictionary<String, String> FilesToRename = new Dictionary<string, string>();
        private bool useJoliet;
        private Stream stream;
        private IFile file;
        private CDReader reader;
        public String VolumeLabel { get; set; }
        public ISOFile RootDir { get; private set; }
        public String Filename { get; set; }
        /// <summary>
        /// Recomputed by walking the whole tree on every read. Only non-directory entries are
        /// counted.
        /// </summary>
        public int TotalFiles { get { return GetFiles(RootDir); } }
        /// <summary>
        /// True only after Open. A disk built with the constructor has no reader.
        /// </summary>
        public bool Exists { get { return reader != null; } }

        public ISODisk()
        {
            this.Filename = "disk";
            // The root has no source file and no Parent, and its name is the separator.
            this.RootDir = new ISOFile(null)
            {
                Disk = this,
                IsDirectory = true,
                Name = ISODisk.DirectorySeparator,
            };
        }

        /// <summary>
        /// The input stream stays open and owned by the disk, because CDReader reads from it on
        /// demand until Close.
        /// </summary>
        public static ISODisk Open(IFile file, Boolean useJoliet)
        {
            ISODisk disk = new ISODisk();
            disk.useJoliet = useJoliet;
            disk.stream = file.GetInputStream();
            disk.Filename = file.GetBaseName();
            disk.file = file;
            disk.reader = new CDReader(disk.stream, useJoliet);
            disk.VolumeLabel = disk.reader.VolumeLabel;
            return disk;
        }

        public void Close()
        {
            // A new disk has no reader or stream, so Close does nothing for it.
            if (reader != null)
            {
                this.reader.Dispose();
                this.stream.Close();
            }
        }

        /// <summary>
        /// Counts only files below fileInfo, through Children. An empty directory gives 0, and a
        /// single file gives 1.
        /// </summary>
        public int GetFiles(ISOFile fileInfo)
        {
            int totalFiles = 0;
            if (fileInfo.IsDirectory)
            {
                foreach (ISOFile subFile in fileInfo.Children)
                {
                    totalFiles += GetFiles(subFile);
                }
            }
            else
            {
                totalFiles++;
            }
            return totalFiles;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public long GetISOTotalSize()
        {
            if (reader != null)
            {
                // Gives the reader's Size, or 0 for a disk that was never opened.
                return reader.Size;
            }
            return 0;
        }

        /// <summary>
        /// Uses a second reader on a cloned file, so a long size walk does not hold the shared
        /// reader. Any exception, including cancellation, is written to stderr, and the method then
        /// returns 0.
        /// </summary>
        public long GetISOSize(ISOFile fileInfo, CancellationToken ct, Action<long> OnSizeChanged = null)
        {
            CDReader reader = null;
            Stream cloneStream = null;
            long totalSize = 0;
            try
            {

                if (Exists)
                {
                    cloneStream = file.Clone().GetInputStream();
                    reader = new CDReader(cloneStream, useJoliet);
                }

                totalSize = GetISOSizeRec(fileInfo, ct, 0, OnSizeChanged, reader);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }


            // Cleanup runs after the try rather than in a finally block, and it is still reached
            // because the catch handles every exception.
            if (reader != null)
            {
                reader.Dispose();
            }
            if (cloneStream != null)
            {
                cloneStream.Close();
            }

            return totalSize;
        }

        /// <summary>
        /// totalSize is a running accumulator: it is passed down and the new total is returned. A
        /// removed path skips its whole subtree. OnSizeChanged gets the running total after each
        /// child. Image entries are measured in the image through cdReader, and other entries are
        /// measured by ISOFile.Length.
        /// </summary>
        private long GetISOSizeRec(ISOFile fileInfo, CancellationToken ct, long totalSize = 0, Action<long> OnSizeChanged = null, CDReader cdReader = null)
        {
            if (FilesToRemove.Contains(fileInfo.IsoFilePath))
            {
                return totalSize;
            }
            if (fileInfo.IsDirectory)
            {
                foreach (ISOFile subFile in fileInfo.Children)
                {
                    if (ct.IsCancellationRequested)
                    {
                        // The OperationCanceledException unwinds the whole recursion up to the
                        // catch in GetISOSize.
                        ct.ThrowIfCancellationRequested();
                    }
                    totalSize = GetISOSizeRec(subFile, ct, totalSize, OnSizeChanged, cdReader);
                    if (OnSizeChanged != null)
                    {
                        OnSizeChanged(totalSize);
                    }
                }
            }
            else
            {
                if (fileInfo.ActionType == ISOFile.ActionTypes.Existing)
                {
                    totalSize += this.GetFileLength(fileInfo.IsoFilePath, cdReader);
                }
                else
                {
                    totalSize += fileInfo.Length();
                }

            }
            return totalSize;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public Stream GetInputStream(string virtualFilePath)
        {
            // Opens the entry through the shared reader, so the stream reads from the disk's main
            // input stream.
            return this.reader.OpenFile(virtualFilePath, FileMode.Open, FileAccess.Read);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal ISOFile GetFile(string filePath)
        {
            DiscFileInfo fileInfo = this.reader.GetFileInfo(filePath);
            return new ISOFile(null, fixName(fileInfo.Name), false)
            {
                Disk = this,
                IsoFilePath = fixName(fileInfo.FullName),
                ActionType = ISOFile.ActionTypes.Existing
            };
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal List<ISOFile> GetFiles(string filePath)
        {
            List<ISOFile> files = new List<ISOFile>();
            foreach (String subDir in this.reader.GetDirectories(filePath))
            {
                DiscFileInfo fileInfo = this.reader.GetFileInfo(subDir);
                ISOFile isofile = new ISOFile(null, fixName(fileInfo.Name), true);
                isofile.Disk = this;
                isofile.IsoFilePath = fixName(fileInfo.FullName);
                isofile.ActionType = ISOFile.ActionTypes.Existing;
                if (!FilesToRemove.Contains(isofile.IsoFilePath))
                {
                    files.Add(isofile);
                }
            }

            foreach (string subFile in this.reader.GetFiles(filePath))
            {
                DiscFileInfo fileInfo = this.reader.GetFileInfo(subFile);
                ISOFile isofile = new ISOFile(null, fixName(fileInfo.Name), false);
                isofile.Disk = this;
                isofile.IsoFilePath = fixName(fileInfo.FullName);
                isofile.ActionType = ISOFile.ActionTypes.Existing;
                if (!FilesToRemove.Contains(isofile.IsoFilePath))
                {
                    files.Add(isofile);
                }
            }

            return files;
        }

        /// <summary>
        /// Strips a trailing ISO version suffix of digits. "README.TXT;1" becomes "README.TXT",
        /// while "A;B" and "A;" stay unchanged, because the empty suffix sets no digit.
        /// </summary>
        private string fixName(String fullName)
        {
            var index = fullName.LastIndexOf(";");
            if (index >= 0)
            {
                var sub = fullName.Substring(index + 1);
                var onlyNumbers = false;
                foreach (char c in sub)
                {
                    if (!Char.IsDigit(c))
                    {
                        return fullName;
                    }
                    else
                    {
                        onlyNumbers = true;
                    }
                }
                if (onlyNumbers)
                {
                    fullName = fullName.Substring(0, index);
                }
            }
            return fullName;
        }

        internal void Remove(String isoFilePath)
        {
            // A HashSet, so marking the same path twice has no further effect.
            this.FilesToRemove.Add(isoFilePath);
        }

        internal void Rename(string isoFilePath, string newFilename)
        {
            // A later rename of the same path replaces the earlier new name.
            this.FilesToRename[isoFilePath] = newFilename;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal long GetFileLength(string isoFilePath, CDReader cdReader = null)
        {
            if (cdReader == null)
            {
                // With no reader given, the shared reader is used. A lookup failure is logged and
                // gives a length of 0.
                cdReader = this.reader;
            }
            long fileLength = 0;
            try
            {

                DiscFileInfo fileInfo = cdReader.GetFileInfo(isoFilePath);
                fileLength = fileInfo.Length;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            return fileLength;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal long GetFileLastModified(string isoFilePath)
        {
            // Converts the entry's LastWriteTime to Unix milliseconds, as DotNetFile does for
            // local files.
            return new DateTimeOffset(this.reader.GetFileInfo(isoFilePath).LastWriteTime).ToUnixTimeMilliseconds();
        }

        public IFile GetDiskFile()
        {
            return file;
        }

        internal CDReader GetReader()
        {
            return reader;
        }
    }
}
