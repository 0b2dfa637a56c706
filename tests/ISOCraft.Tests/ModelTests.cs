/*
 * Tests the model on real files built in a temporary folder: they import a folder tree into an
 * ISODisk with ISOCreator, write images and reopen them with or without Joliet names, edit opened
 * images, and extract them with ISOExtractor. The helpers share tmp: Write makes source files,
 * NewDiskWithTree imports a fixed tree, and Export writes into tmp/out and reopens the result.
 * Export returns null when no image file appears, which the stop test relies on. Dispose removes
 * the folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ISOCraft.Model;
using Xunit;

namespace ISOCraft.Tests
{
    /// <summary>
    /// The model's jobs through ISODisk, ISOCreator, ISOExtractor and DotNetFile, on files made in a
    /// temporary folder.
    /// </summary>
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder here.
        /// </summary>
        private readonly string tmp = Directory.CreateTempSubdirectory("isocraft").FullName;

        public void Dispose()
        {
            // The true flag deletes recursively, so sources, images and extracted trees all go
            // with the folder.
            Directory.Delete(tmp, true);
        }

        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(tmp, relativePath);
            // Creates any missing parent folders, so a nested path such as "src/Docs/Deep/b.bin"
            // can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static ISOFile Child(ISOFile dir, string name)
        {
            // Single throws when the name is missing or appears more than once, so each lookup
            // also checks that names are unique.
            return dir.Children.Single(c => c.Name == name);
        }

        private static string Names(ISOFile dir)
        {
            // Ordinal order puts uppercase before lowercase, which is why "NewDir" comes before
            // "src" and "README" before "a.txt".
            return string.Join(",", dir.Children.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// Writes the disk to tmp/out/NAME and opens it again.
        /// </summary>
        private ISODisk Export(ISODisk disk, string name, bool joliet, Action<ISOCreator> setup = null)
        {
            ISOCreator creator = new ISOCreator(disk)
            {
                OutputDir = new DotNetFile(Path.Combine(tmp, "out")),
                Filename = name,
            };
            // Creates tmp/out on disk before the export writes the image there.
            creator.OutputDir.MkDir();
            // The app names the volume before it saves.
            disk.VolumeLabel ??= "DISK";
            // Runs after the creator is configured and before the export, so listeners it adds see
            // the export's events.
            setup?.Invoke(creator);
            creator.ExportImage(joliet);
            // Reopens through creator.OutputFile with the same Joliet flag it was written with.
            return File.Exists(Path.Combine(tmp, "out", name)) ? ISODisk.Open(creator.OutputFile, joliet) : null;
        }

        private ISODisk NewDiskWithTree()
        {
            // The file sizes are used in later sums: a.txt 5 bytes, Read Me.txt 7, b.bin 2 and
            // top.txt 3.
            Write("src/a.txt", "alpha");
            Write("src/Docs/Read Me.txt", "read me");
            Write("src/Docs/Deep/b.bin", "bb");
            Write("top.txt", "top");
            ISODisk disk = new ISODisk();
            // Imports one file and one folder, both into the root.
            new ISOCreator(disk).ImportFiles(new IFile[] { new DotNetFile(Path.Combine(tmp, "top.txt")), new DotNetFile(Path.Combine(tmp, "src")) }, disk.RootDir);
            return disk;
        }

        [Fact]
        public void ImportFilesAddsTheTreeAndReportsProgress()
        {
            Write("src/a.txt", "alpha");
            Write("src/Docs/Deep/b.bin", "bb");
            Write("top.txt", "top");
            ISODisk disk = new ISODisk();
            ISOCreator creator = new ISOCreator(disk);
            List<ISOCreator.ISOStatus> statuses = new List<ISOCreator.ISOStatus>();
            List<string> progress = new List<string>();
            creator.OnStatusChangeListener += (s, e) => statuses.Add(e);
            creator.OnImportFileProgressChangeListener += (s, e) =>
                progress.Add($"{e.ISOFile.Name}:{e.Position}/{e.Length}:{creator.FilesImported}/{creator.FilesToImport}");

            // A relative path, as DotNetFile keeps paths as given.
            string src = Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(tmp, "src"));
            // The file goes first, so its progress is reported before the folder's.
            creator.ImportFiles(new IFile[] { new DotNetFile(Path.Combine(tmp, "top.txt")), new DotNetFile(src) }, disk.RootDir);

            Assert.Equal(new[] { ISOCreator.ISOStatus.IMPORT_STARTED, ISOCreator.ISOStatus.IMPORT_FINISHED }, statuses);
            // Six entries: top.txt, src, a.txt, Docs, Deep and b.bin, so folders count as imported
            // entries.
            Assert.Equal(6, creator.FilesToImport);
            Assert.Equal(6, creator.FilesImported);
            // top.txt is reported with all 3 of its bytes as entry 1 of 6.
            Assert.Equal("top.txt:3/3:1/6", progress[0]);
            Assert.Equal(6, progress.Count);
            // A folder is reported with a length of 0, here as the second entry.
            Assert.Contains("src:0/0:2/6", progress);
            Assert.Equal("src,top.txt", Names(disk.RootDir));
            ISOFile srcDir = Child(disk.RootDir, "src");
            Assert.Equal("Docs,a.txt", Names(srcDir));
            // The entry keeps the relative source path rather than an absolute one.
            Assert.Equal(Path.Combine(src, "a.txt"), Child(srcDir, "a.txt").Path);
            Assert.Equal("b.bin", Names(Child(Child(srcDir, "Docs"), "Deep")));
            // Only the three files count here, against the six entries imported, so folders are
            // not included in TotalFiles.
            Assert.Equal(3, disk.TotalFiles);
        }

        [Fact]
        public void ExportedImageReadsBackWithAndWithoutJoliet()
        {
            ISODisk disk = NewDiskWithTree();
            disk.VolumeLabel = "LABEL";

            ISODisk joliet = Export(disk, "j.iso", true);
            Assert.Equal("LABEL", joliet.VolumeLabel);
            Assert.Equal("src,top.txt", Names(joliet.RootDir));
            ISOFile docs = Child(Child(joliet.RootDir, "src"), "Docs");
            ISOFile readMe = Child(docs, "Read Me.txt");
            Assert.Equal(7, readMe.Length());
            Assert.Equal("read me", new StreamReader(readMe.GetInputStream()).ReadToEnd());
            // With Read Me.txt included, the tree holds four files.
            Assert.Equal(4, joliet.TotalFiles);
            joliet.Close();

            ISODisk plain = Export(disk, "p.iso", false);
            // Without Joliet the names read back in uppercase.
            Assert.Equal("SRC,TOP.TXT", Names(plain.RootDir));
            Assert.Equal("A.TXT,DOCS", Names(Child(plain.RootDir, "SRC")));
            plain.Close();
        }

        [Fact]
        public void EditsOfAnOpenedImageShowInTheNextImage()
        {
            ISODisk disk = NewDiskWithTree();
            disk.RootDir.Add(new ISOFile(new DotNetFile(Write("old.txt", "old"))));
            ISODisk opened = Export(disk, "first.iso", true);
            ISOFile src = Child(opened.RootDir, "src");
            long fullSize = opened.GetISOSize(opened.RootDir, CancellationToken.None);
            // The sizes of a.txt, Read Me.txt, b.bin, top.txt and old.txt sum to 20 bytes for the
            // whole tree.
            Assert.Equal(5 + 7 + 2 + 3 + 3, fullSize);

            Child(src, "a.txt").Rename("renamed.txt");
            // The name of a removed entry can be taken by a rename.
            opened.RootDir.Delete(Child(opened.RootDir, "top.txt"));
            Child(opened.RootDir, "old.txt").Rename("top.txt");
            opened.RootDir.Add(new ISOFile(null, "NewDir", true));
            // An image folder that received a file stays removed, and lists and dates it.
            ISOFile deep = Child(Child(src, "Docs"), "Deep");
            // This folder came from the image; its time is read before the add so the two can be
            // compared.
            long imageTime = deep.LastModified();
            deep.Add(new ISOFile(new DotNetFile(Write("extra.txt", "extra"))));
            Assert.Equal(imageTime, deep.LastModified());
            // Deep is still listed under Docs after receiving extra.txt.
            Assert.Equal("Deep,Read Me.txt", Names(Child(src, "Docs")));
            src.Delete(Child(src, "Docs"));

            // Only renamed.txt (5 bytes) and the new top.txt (3 bytes) remain; Docs, and extra.txt
            // inside it, are gone, and NewDir adds nothing.
            Assert.Equal(5 + 3, opened.GetISOSize(opened.RootDir, CancellationToken.None));
            Assert.Equal("NewDir,src,top.txt", Names(opened.RootDir));
            Assert.Equal("renamed.txt", Names(Child(opened.RootDir, "src")));

            ISODisk second = Export(opened, "second.iso", true);
            Assert.Equal("NewDir,src,top.txt", Names(second.RootDir));
            // The entry named top.txt now holds old.txt's content.
            Assert.Equal("old", new StreamReader(Child(second.RootDir, "top.txt").GetInputStream()).ReadToEnd());
            ISOFile renamed = Child(Child(second.RootDir, "src"), "renamed.txt");
            Assert.Equal("alpha", new StreamReader(renamed.GetInputStream()).ReadToEnd());
            Assert.Equal("renamed.txt", Names(Child(second.RootDir, "src")));
            second.Close();
            opened.Close();
        }

        [Fact]
        public void ExtractWritesTheImageOrASubtreeAndRefusesUnsafeNames()
        {
            // Written without Joliet, so the extracted names below are uppercase.
            ISODisk plain = Export(NewDiskWithTree(), "disk.iso", false);
            string target = Path.Combine(tmp, "x");
            Directory.CreateDirectory(target);
            ISOExtractor extractor = new ISOExtractor(plain);
            List<ISOExtractor.ExtractorStatus> statuses = new List<ISOExtractor.ExtractorStatus>();
            extractor.OnStatusChangeListener += (s, e) => statuses.Add(e);

            // Extracting the root places the tree under a folder named disk inside the target.
            extractor.Extract(plain.RootDir, new DotNetFile(target));

            Assert.Equal(new[] { ISOExtractor.ExtractorStatus.EXTRACT_STARTED, ISOExtractor.ExtractorStatus.EXTRACT_FINISHED }, statuses);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "disk", "SRC", "A.TXT")));
            Assert.Equal("bb", File.ReadAllText(Path.Combine(target, "disk", "SRC", "DOCS", "DEEP", "B.BIN")));
            // All four files are counted.
            Assert.Equal(4, extractor.FilesExtracted);

            string one = Path.Combine(tmp, "one");
            Directory.CreateDirectory(one);
            extractor = new ISOExtractor(plain);
            // Extracting a subfolder creates that folder, DOCS, inside the target.
            extractor.Extract(Child(Child(plain.RootDir, "SRC"), "DOCS"), new DotNetFile(one));
            Assert.Equal(new[] { "DEEP" }, Directory.GetDirectories(Path.Combine(one, "DOCS")).Select(Path.GetFileName));
            // The plain name of "Read Me.txt" reads back with an underscore for the space.
            Assert.Equal("read me", File.ReadAllText(Path.Combine(one, "DOCS", "READ_ME.TXT")));
            plain.Close();

            ISODisk unsafeDisk = new ISODisk();
            // The entry is given the name "..", which would point outside the target, and Extract
            // throws InvalidDataException.
            unsafeDisk.RootDir.Add(new ISOFile(new DotNetFile(Write("evil.txt", "e")), ".."));
            ISOExtractor unsafeExtractor = new ISOExtractor(unsafeDisk);
            Assert.Throws<InvalidDataException>(() => unsafeExtractor.Extract(unsafeDisk.RootDir, new DotNetFile(target)));
        }

        [Fact]
        public void AddingOrRenamingToANameThatIsTakenAppendsOne()
        {
            ISODisk disk = new ISODisk();
            disk.RootDir.Add(new ISOFile(new DotNetFile(Write("a/a.txt", "1"))));
            disk.RootDir.Add(new ISOFile(new DotNetFile(Write("b/a.txt", "2"))));
            disk.RootDir.Add(new ISOFile(null, "README", true));
            disk.RootDir.Add(new ISOFile(null, "README", true));

            // Each clash appends 1 before the extension: the second a.txt becomes a1.txt and the
            // second README becomes README1.
            Assert.Equal("README,README1,a.txt,a1.txt", Names(disk.RootDir));

            // Renaming an added entry onto a sibling's name does the same, and the renamed entry
            // can still be removed.
            Child(disk.RootDir, "README1").Rename("a.txt");
            // README1 renamed to a.txt clashes and becomes a1.txt, which also clashes, so it ends
            // up as a11.txt.
            Assert.Equal("README,a.txt,a1.txt,a11.txt", Names(disk.RootDir));
            disk.RootDir.Delete(Child(disk.RootDir, "a11.txt"));
            Assert.Equal("README,a.txt,a1.txt", Names(disk.RootDir));

            // The new name is checked again, whichever sibling it first clashed with.
            ISODisk other = new ISODisk();
            other.RootDir.Add(new ISOFile(null, "b1", true));
            other.RootDir.Add(new ISOFile(null, "b", true));
            other.RootDir.Add(new ISOFile(null, "c", true));
            Child(other.RootDir, "c").Rename("b");
            // c renamed to b becomes b1, which clashes with the existing b1, so it becomes b11.
            Assert.Equal("b,b1,b11", Names(other.RootDir));
        }

        [Fact]
        public void StopEndsExportAndExtraction()
        {
            ISODisk disk = NewDiskWithTree();
            // Stopping at the first staging progress event leaves no image file, so Export returns
            // null.
            ISODisk none = Export(disk, "stopped.iso", true, creator =>
                creator.OnStagingFileProgressChangeListener += (s, e) => creator.Stop());
            Assert.Null(none);
            Assert.False(File.Exists(Path.Combine(tmp, "out", "stopped.iso")));

            ISODisk opened = Export(disk, "whole.iso", true);
            string target = Path.Combine(tmp, "x");
            Directory.CreateDirectory(target);
            ISOExtractor extractor = new ISOExtractor(opened);
            extractor.OnExtractFileProgressChangeListener += (s, e) => extractor.Stop();
            extractor.Extract(opened.RootDir, new DotNetFile(target));

            // Stopping in the first extract progress callback leaves exactly one written file.
            Assert.Single(Directory.GetFiles(target, "*", SearchOption.AllDirectories));
            Assert.True(extractor.IsStopped);
            opened.Close();
        }
    }
}
