/*
 * Describes the file operations the model needs, so ISO and extraction code can work on any file
 * or directory source.
 */
using System;
using System.IO;

namespace ISOCraft.Model
{
    public interface IFile
    {
        bool Delete();
        string GetBaseName();
        /// <summary>
        /// A buffer size of 0 lets the implementation choose its own default size.
        /// </summary>
        Stream GetInputStream(int bufferSize = 0, Action<IStream, long, long> OnProgressChanged = null);
        Stream GetOutputStream(int bufferSize = 0, Action<IStream, long, long> OnProgressChanged = null);

        String GetPath();
        bool IsDirectory();
        bool Exists();
        long LastModified();
        long Length();
        IFile[] ListFiles();
        IFile Clone();
        bool MkDir();
        IFile GetParent();
        IFile CreateDirectory(string dirName);
        IFile CreateFile(string filename);
        /// <summary>
        /// Changes only the last path segment and keeps the entry in its parent.
        /// </summary>
        bool RenameTo(string newFilename);
        IFile GetChild(string filename);
    }
}
