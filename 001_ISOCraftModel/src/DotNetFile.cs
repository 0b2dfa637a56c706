/*
 * Exposes a file or directory on the local file system through IFile. The only state is one path
 * string, which only RenameTo changes after a successful move, and every call goes straight to
 * System.IO on that path. Read and write streams are BufferedStream wrappers over File.Open, so
 * nothing stays open between calls except the streams handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ISOCraft.Model
{
    public class DotNetFile : IFile
    {
        /// <summary>
        /// Used whenever a caller passes 0 as the buffer size, giving a 128 KiB buffer.
        /// </summary>
        private static int DEFAULT_BUFFER_SIZE = 131072;

        private string filepath;

        public DotNetFile(string dir, string filename)
        {
            // If filename is an absolute path, Path.Combine returns it alone and dir is dropped.
            this.filepath = Path.Combine(dir, filename);
        }

        public DotNetFile(string filepath)
        {
            this.filepath = filepath;

        }

        public bool Delete()
        {
            if (IsDirectory())
            {
                // Without the recursive flag, a directory that still has entries makes this throw
                // an IOException.
                Directory.Delete(filepath);
            }
            else
            {
                File.Delete(filepath);
            }
            // Failure shows up only as an exception, so the result is true whenever the call
            // returns.
            return true;
        }

        public string GetBaseName()
        {
            // A path that ends in a separator gives an empty name.
            return Path.GetFileName(filepath);
        }

        public Stream GetInputStream(int bufferSize = 0, Action<IStream, long, long> OnProgressChanged = null)
        {
            if (bufferSize == 0)
            {
                bufferSize = DEFAULT_BUFFER_SIZE;
            }
            // FileShare.ReadWrite lets other handles read and write the file while this stream is
            // open.
            return new BufferedStream(File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), bufferSize);
        }

        public Stream GetOutputStream(int bufferSize = 0, Action<IStream, long, long> OnProgressChanged = null)
        {
            if (bufferSize == 0)
            {
                bufferSize = DEFAULT_BUFFER_SIZE;
            }
            // OpenOrCreate does not truncate, so bytes past the newly written length stay in an
            // existing file.
            return new BufferedStream(File.Open(filepath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite), bufferSize);
        }

        public string GetPath()
        {
            return filepath;
        }

        public bool IsDirectory()
        {
            return Directory.Exists(filepath);
        }

        public bool Exists()
        {
            // A null path gives false here, where File.Exists would be reached only with a real
            // path.
            return filepath != null && (File.Exists(filepath) || Directory.Exists(filepath));
        }

        public long LastModified()
        {
            // LastWriteTime is local time, and the offset DateTimeOffset takes from it makes the
            // Unix milliseconds absolute.
            return new DateTimeOffset(new FileInfo(filepath).LastWriteTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// A directory gives 0, as java.io.File does. FileInfo.Length throws for a missing file.
        /// </summary>
        public long Length()
        {
            if (IsDirectory())
            {
                return 0;
            }
            return new FileInfo(filepath).Length;
        }

        public IFile[] ListFiles()
        {
            IList<IFile> children = new List<IFile>();
            // Files come first and directories second. Order within each group is whatever the
            // file system returns.
            foreach (string childPath in Directory.GetFiles(filepath))
            {
                children.Add(new DotNetFile(childPath));
            }
            foreach (string childPath in Directory.GetDirectories(filepath))
            {
                children.Add(new DotNetFile(childPath));
            }
            return children.ToArray();
        }

        public IFile Clone()
        {
            return new DotNetFile(filepath);
        }

        public bool MkDir()
        {
            // CreateDirectory also creates missing parent directories and does not fail if the
            // directory already exists.
            Directory.CreateDirectory(filepath);
            return true;
        }


        public IFile CreateDirectory(string dirName)
        {
            string fullPath = Path.Combine(filepath, dirName);
            // The directory is created before the wrapper is returned, so the returned IFile
            // already exists on disk.
            Directory.CreateDirectory(Path.Combine(filepath, dirName));
            return new DotNetFile(fullPath);
        }

        public IFile GetParent()
        {
            // At a root path GetDirectoryName gives null, and the resulting wrapper reports Exists
            // as false.
            return new DotNetFile(Path.GetDirectoryName(filepath));
        }

        public IFile CreateFile(string filename)
        {
            // Joined by hand rather than with Path.Combine, so "dir" and "a.iso" become "dir" +
            // separator + "a.iso" even if filename is rooted.
            string fullPath = filepath + Path.DirectorySeparatorChar + filename;
            // File.Create truncates an existing file. Closing the handle lets a later
            // GetOutputStream open it.
            File.Create(fullPath).Close();
            return new DotNetFile(fullPath);
        }

        public bool RenameTo(string newFilename)
        {
            // The new name is placed in the same parent directory, so this renames in place rather
            // than moving elsewhere.
            string destination = Path.Combine(GetParent().GetPath(), newFilename);
            if (IsDirectory())
            {
                Directory.Move(filepath, destination);
            }
            else
            {
                File.Move(filepath, destination);
            }
            // The path is updated only after the move returns, so if Move throws, the object keeps
            // its old path.
            filepath = destination;
            return true;
        }

        public IFile GetChild(string filename)
        {
            return new DotNetFile(Path.Combine(filepath, filename));
        }
    }
}
