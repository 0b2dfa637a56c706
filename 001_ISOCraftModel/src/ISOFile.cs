using ISOCraft.Model;
using ISOCraft.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ISOCraft.Model
{
    /// <summary>
    /// A node of the image tree. It is either added from a local IFile (New) or an entry of the
    /// opened image (Existing, addressed by IsoFilePath).
    /// </summary>
    public class ISOFile
    {
        private IFile file;

        public ISOFile.ActionTypes ActionType { get; internal set; } = ActionTypes.New;

        public enum ActionTypes
        {
            Existing,
            New
        }
        public bool IsRoot { get { return this.Parent == null; } }
        public bool IsDirectory { get; internal set; }

        public String Name { get; internal set; }
        public String IsoFilePath { get; internal set; }
        /// <summary>
        /// Imported entries report their local path. A renamed image entry is rebuilt from its
        /// parent path and the new name, so "DOCS\A.TXT" renamed to "B.TXT" gives "DOCS\B.TXT". The
        /// root, having no parent, gives "".
        /// </summary>
        public String Path
        {
            get
            {
                if (this.file != null)
                {
                    return file.GetPath();
                }

                //Check if has been renamed
                if (this.IsoFilePath != null && Disk.FilesToRename.ContainsKey(this.IsoFilePath))
                {
                    var newFilename = Disk.FilesToRename[this.IsoFilePath];
                    if (!Parent.Path.Equals(""))
                    {
                        newFilename = Parent.Path + ISODisk.DirectorySeparator + newFilename;
                    }
                    return newFilename;
                }

                if (this.IsoFilePath != null)
                {
                    return IsoFilePath;
                }
                if (this.Parent != null && Name != null)
                {
                    var path = this.Name;
                    if (!Parent.Path.Equals(""))
                    {
                        path = Parent.Path + ISODisk.DirectorySeparator + path;
                    }
                    return path;
                }
                return "";
            }
        }
        /// <summary>
        /// Rebuilt on every access. Added children go in first so they hide image entries of the
        /// same name. Image entries are read afresh from the disk each time.
        /// </summary>
        public List<ISOFile> Children
        {
            get
            {
                Dictionary<string, ISOFile> children = new Dictionary<String, ISOFile>();
                if (!IsDirectory)
                {
                    return children.Values.ToList<ISOFile>();
                }

                //Add first the ones that are not from the original iso
                foreach (ISOFile child in this.children.Values)
                {
                    children[child.Name] = child;
                }


                //If it is an existing file load the children if any was added
                if (Disk != null && Disk.Exists && file == null)
                {
                    string currDirName = null;
                    if (Disk.RootDir == this)
                    {
                        currDirName = "";
                    }
                    else if (file != null)
                    {
                        currDirName = file.GetPath();
                    }
                    else if (IsoFilePath != null)
                    {
                        currDirName = IsoFilePath;
                    }

                    if (currDirName != null)
                    {
                        List<ISOFile> existing = Disk.GetFiles(currDirName);
                        foreach (ISOFile child in existing)
                        {
                            if (child.Name != null && !children.ContainsKey(child.Name))
                            {
                                children[child.Name] = child;
                            }
                            // The dictionary key stays the original name; only the child's Name
                            // shows the rename.
                            if (Disk.FilesToRename.ContainsKey(child.IsoFilePath))
                            {
                                child.Name = Disk.FilesToRename[child.IsoFilePath];
                            }
                        }
                        //It is important to set this after adding all the children because this will create recursivity
                        foreach (ISOFile child in existing)
                        {
                            child.Parent = this;
                        }
                    }
                }

                return children.Values.ToList<ISOFile>();
            }
        }
        private Dictionary<String, ISOFile> children = new Dictionary<String, ISOFile>();
        public ISOFile Parent { get; private set; }
        public ISODisk Disk { get; internal set; }

        /// <summary>
        /// Name falls back to the local file's base name. With neither given it stays null, and Add
        /// rejects the node.
        /// </summary>
        public ISOFile(IFile file, String filename = null, bool isDirectory = false)
        {
            this.file = file;
            if (filename != null)
            {
                this.Name = filename;
            }
            else if (file != null)
            {
                this.Name = file.GetBaseName();
            }
            this.IsDirectory = isDirectory;
        }


        /// <summary>
        /// Name clashes are checked only against added children, and the newcomer is renamed as
        /// RenameTo does until its name is free. An image entry of the same name is then hidden by
        /// it in Children.
        /// </summary>
        public void Add(ISOFile child)
        {
            child.Parent = this;
            child.Disk = this.Disk;

            //Test equals before adding, if is a newly added file and already exists rename it
            while (child.Name != null && this.children.ContainsKey(child.Name))
            {
                child.Name = RenameTo(child.Name);
            }

            if (child.Name == null)
            {
                throw new Exception("Adding child is not supported");
            }

            if (!children.ContainsKey(child.Name))
            {
                children.Add(child.Name, child);
            }
            // An image directory that receives a child becomes New and re-adds itself to its
            // parent, so it is kept among the added children. This repeats upward until a New
            // ancestor is reached, at the latest the root.
            if (this.ActionType == ActionTypes.Existing)
            {
                this.ActionType = ActionTypes.New;
                this.Parent.Add(this);
            }
        }

        /// <summary>
        /// Appends "1" before the extension: "a.txt" becomes "a1.txt" and "README" becomes
        /// "README1".
        /// </summary>
        private string RenameTo(string fileInfoName)
        {
            var ext = FileUtils.GetExtensionFromFileName(fileInfoName);
            var name = fileInfoName;
            if (ext != null && !ext.Equals(""))
            {
                name = fileInfoName.Substring(0, fileInfoName.Length - ext.Length - 1);
            }
            name += "1";
            if (ext != null && !ext.Equals(""))
            {
                name += "." + ext;
            }
            return name;
        }
        /// <summary>
        /// Added entries read from their local source, which may report progress, and image entries
        /// read from the image. Returns null when neither applies.
        /// </summary>
        public Stream GetInputStream(int bufferSize = 0,  Action<IStream,long,long> OnProgressChanged = null)
        {
            if (this.ActionType == ActionTypes.New && this.file != null)
            {
                return file.GetInputStream(bufferSize, OnProgressChanged);
            }
            else if (Disk != null && Disk.Exists)
            {
                return Disk.GetInputStream(IsoFilePath);
            }

            return null;
        }

        /// <summary>
        /// An image entry also matches by its pending new name.
        /// </summary>
        public ISOFile GetChild(String filename)
        {
            foreach (ISOFile file in Children)
            {
                if (file.ActionType == ActionTypes.Existing && Disk.FilesToRename.ContainsKey(file.Path) && filename.Equals(Disk.FilesToRename[file.Path]))
                {
                    return file;
                }
                if (file.Name.Equals(filename))
                {
                    return file;
                }
            }

            return null;
        }

        public void Delete()
        {
            Parent.Delete(this);
        }

        /// <summary>
        /// Image entries are only marked for removal and vanish from Children and from the next
        /// image. Added ones are dropped at once, and an image directory that was turned New is
        /// marked too.
        /// </summary>
        public void Delete(ISOFile file)
        {
            if (file.ActionType == ActionTypes.Existing)
            {
                this.Disk.Remove(file.IsoFilePath);
            }
            else
            {
                children.Remove(file.Name);
                if (file.IsoFilePath != null)
                {
                    this.Disk.Remove(file.IsoFilePath);
                }
            }
        }


        public void Rename(String filename)
        {

            //Test equals before adding, if is a newly added file and already exists rename it
            while (this.Parent.children.ContainsKey(filename) && this.Parent.children[filename] != this)
            {
                filename = RenameTo(filename);
            }

            // Image entries record the rename keyed by their image path, so Path, Children and
            // export pick it up. Added ones are keyed by name among their parent's children.
            if (this.ActionType == ActionTypes.Existing)
            {
                this.Disk.Rename(this.IsoFilePath, filename);
            }
            else if (this.Parent.children.Remove(this.Name))
            {
                this.Parent.children[filename] = this;
            }
            this.Name = filename;
        }

        public override String ToString()
        {
            return this.Path;
        }

        /// <summary>
        /// An image directory turned New by Add reads its time from the image. A directory created
        /// by name only has no source and gives the current time.
        /// </summary>
        public long LastModified()
        {
            if (ActionType == ActionTypes.Existing || this.IsoFilePath != null)
            {
                return Disk.GetFileLastModified(this.IsoFilePath);
            }
            else if (this.file == null)
            {
                return DateTimeOffset.Now.ToUnixTimeMilliseconds();
            }
            else
            {
                return this.file.LastModified();
            }
        }

        public long Length()
        {
            if (ActionType == ActionTypes.Existing)
            {
                return Disk.GetFileLength(this.IsoFilePath);
            }
            return this.file.Length();
        }

        public IFile GetFile()
        {
            return this.file;
        }

        public String GetFormattedName()
        {
            String name = this.Name;
            if (name.EndsWith("."))
            {
                name = name.Substring(0, name.Length - 1);
            }
            return name;
        }
    }
}
