using System;
using System.IO;
using System.Linq;
using Android.StandIn;
using ISOCraft.Android.Main;
using ISOCraft.Model;
using SkiaSharp;
using Xunit;

namespace ISOCraft.Tests
{
    /// <summary>
    /// Views and toasts report to the single static Device.Current, so tests that share it must not
    /// run at once; this collection runs them one at a time.
    /// </summary>
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    /// <summary>
    /// The app's jobs, typed on the device as a user would, on files that each test makes in a
    /// temporary folder.
    /// </summary>
    [Collection("Device")]
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// The ad line, which follows the path line on the main screen once the first-launch
        /// dialogs are closed; tests append it to build whole expected screens.
        /// </summary>
        private const string AD = "ad: ca-app-pub-3940256099942544/6300978111\n";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and sees no
        /// other test's files.
        /// </summary>
        private readonly string tmp = Directory.CreateTempSubdirectory("isocraft").FullName;
        private Device device;

        public void Dispose()
        {
            // device is null when a test never created one; wait is run before the folder is
            // deleted, as the tests do after each background job.
            device?.Run("wait");
            Directory.Delete(tmp, true);
        }

        private string P(string relativePath)
        {
            return Path.Combine(tmp, relativePath);
        }

        private string Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(relativePath)));
            File.WriteAllText(P(relativePath), text);
            return P(relativePath);
        }

        /// <summary>
        /// Runs the commands and returns the last screen.
        /// </summary>
        private string Run(params string[] commands)
        {
            // An empty command list leaves this null.
            string screen = null;
            foreach (string command in commands)
            {
                screen = device.Run(command);
            }
            return screen;
        }

        /// <summary>
        /// Launches with the licence, privacy policy and help already accepted and closed.
        /// </summary>
        private string Start()
        {
            // The data folder starts empty, so this is a first launch: the two Accepts and the
            // Close dismiss the licence, privacy and help dialogs in that order.
            device = new Device(typeof(ISOCraftActivity).Assembly, P("data"));
            device.Launch();
            return Run("press Accept", "press Accept", "press Close");
        }

        /// <summary>
        /// An image of a.txt and dir\b.txt, with Joliet names.
        /// </summary>
        private string MakeImage(string name)
        {
            ISODisk disk = new ISODisk() { VolumeLabel = "TEST" };
            // a.txt is imported as a file and src/dir as a folder, so the root holds a.txt and
            // dir, with b.txt inside dir; their 5 and 6 bytes give the 11.00 B that the tests
            // expect.
            new ISOCreator(disk).ImportFiles(new IFile[] { new DotNetFile(Write("src/a.txt", "alpha")), new DotNetFile(Path.GetDirectoryName(Write("src/dir/b.txt", "bravo!"))) }, disk.RootDir);
            ISOCreator creator = new ISOCreator(disk) { OutputDir = new DotNetFile(tmp), Filename = name };
            creator.ExportImage(true);
            return P(name);
        }

        private string[] Files(string dir)
        {
            // The paths are made relative to the folder and sorted, so they can be compared with a
            // fixed ordered array whatever order the file system lists them in.
            return Directory.GetFiles(P(dir), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(P(dir), f)).Order().ToArray();
        }

        [Fact]
        public void FirstLaunchShowsLicencePrivacyAndHelpOnce()
        {
            device = new Device(typeof(ISOCraftActivity).Assembly, P("data"));
            string screen = device.Launch();
            Assert.Contains("TERMS OF USE", screen);
            Assert.DoesNotContain(AD, screen);
            // The menu is refused while the licence is showing, and back leaves the licence up.
            Assert.Contains("error: not now", Run("menu"));
            Assert.Contains("TERMS OF USE", Run("back"));
            Assert.Contains("dialog: Privacy policy", Run("press Accept"));
            screen = Run("press Accept");
            // The ad line appears only once both dialogs are accepted, and the help dialog
            // follows.
            Assert.Contains(AD + "dialog: ISOCraft\nOpen an ISO image", screen);
            string empty = "== ISOCraft ==\npath_text: ROOT:\\\n" + AD;
            Assert.Equal(empty, Run("press Close"));

            // A second device over the same data folder goes straight to the empty main screen, so
            // the acceptances were stored there.
            Assert.Equal(empty, new Device(typeof(ISOCraftActivity).Assembly, P("data")).Launch());

            // A separate data folder is a first launch again; Exit on the licence ends the app,
            // and since nothing was accepted, the next launch shows the licence again.
            device = new Device(typeof(ISOCraftActivity).Assembly, P("other"));
            device.Launch();
            Assert.Equal("(the app has ended)\n", Run("press Exit"));
            Assert.Contains("TERMS OF USE", new Device(typeof(ISOCraftActivity).Assembly, P("other")).Launch());
        }

        [Fact]
        public void OpenBrowseAndClose()
        {
            string image = MakeImage("test.iso");
            Start();
            string before = Run("menu Open");
            Assert.Contains("picker: documents, several allowed, type application/x-iso9660-image", before);
            // pick with no path dismisses the picker without opening anything.
            Assert.DoesNotContain("picker", Run("pick"));

            string screen = Run("menu Open", $"pick {image}", "wait");
            // 11.00 B is 5 bytes of a.txt plus 6 of b.txt; dir is row 1 ahead of a.txt, so folders
            // are listed before files.
            Assert.Contains("path_text: ROOT:\\\niso_size_value: 11.00 B\n1. dir  1 items  ", screen);
            Assert.Contains("\n2. txt  a.txt  5.00 B  ", screen);
            Assert.Contains("path_text: ROOT:\\dir\n", Run("tap 1", "wait"));
            Assert.Contains("1. txt  b.txt  6.00 B  ", Run("screen"));
            Assert.Contains("1. dir  1 items", Run("back", "wait"));
            // back at the root asks before closing the app, and Cancel keeps the image open.
            Assert.Contains("dialog: ISOCraft\nClose ISOCraft?\nbuttons: [Close] [Cancel]", Run("back"));
            Assert.Contains("2. txt  a.txt", Run("press Cancel"));

            File.Delete(P("src/a.txt"));
            // The row stays after its source file is deleted, because Refresh reads the opened
            // image, which holds its own copy.
            Assert.Contains("2. txt  a.txt", Run("menu Refresh", "wait"));
            Assert.Equal("== ISOCraft ==\npath_text: ROOT:\\\n" + AD, Run("menu Close", "wait"));
            // Close returns to the screen with no image; back there asks to close the app, and
            // Close ends it.
            Assert.Equal("(the app has ended)\n", Run("back", "press Close"));
        }

        [Fact]
        public void AddFilesAndAFolder()
        {
            Write("in/a.txt", "alpha");
            Write("in/b.dat", "bravo!");
            Write("in/tree/sub/c.txt", "charlie");
            Start();
            // Files opens a picker that allows several documents of any type.
            Assert.Contains("picker: documents, several allowed, type */*", Run("menu Add files", "press Files"));
            string screen = Run($"pick {P("in/a.txt")} {P("in/b.dat")}", "wait");
            Assert.Contains("iso_size_value: 11.00 B\n1. txt  a.txt  5.00 B  ", screen);
            Assert.Contains("\n2. dat  b.dat  6.00 B  ", screen);

            // Folder opens a folder picker that starts at the file picked last.
            Assert.Contains($"picker: folder, at file://{P("in/a.txt")}", Run("menu Add files", "press Folder"));
            screen = Run($"pick {P("in/tree")}", "wait");
            // 18.00 B is 5 + 6 from the files plus the 7 of c.txt under tree/sub; tree comes
            // before a.txt because folders are listed first.
            Assert.Contains("iso_size_value: 18.00 B\n1. tree  1 items", screen);
            // The two taps go into tree and then into sub.
            Assert.Contains("1. txt  c.txt  7.00 B", Run("tap 1", "tap 1", "wait"));
        }

        [Fact]
        public void NewFolderRenameAndRemove()
        {
            Start();
            Assert.Contains("dialog: Folder name\ntext field: New Folder", Run("menu New folder"));
            Assert.Contains("1. Docs  0 items  ", Run("type Docs", "press OK", "wait"));
            // A second folder given a name already in use becomes Docs1.
            Assert.Contains("\n2. Docs1  0 items  ", Run("menu New folder", "type Docs", "press OK", "wait"));
            // hold opens the context menu of row 2, titled with that row's name.
            Assert.Contains("context menu: Docs1 Rename | Remove | Extract", Run("hold 2"));
            Assert.Contains("\n2. Music  0 items  ", Run("menu Rename", "type Music", "press OK", "wait"));
            // Removing Docs leaves Music as the only row, the last one before the ad line.
            Assert.Matches("\n1\\. Music  0 items  [^\n]+\n" + AD + "$", Run("hold 1", "menu Remove", "wait"));
            Write("in/a.txt", "alpha");
            Assert.Contains("iso_size_value: 5.00 B\n", Run("menu Add files", "press Files", $"pick {P("in/a.txt")}", "wait"));
            Assert.Equal("== ISOCraft ==\npath_text: ROOT:\\\n" + AD, Run("menu Remove all", "wait"));
        }

        [Fact]
        public void SaveWritesTheImageAndAsksBeforeReplacing()
        {
            Write("in/a.txt", "alpha");
            Directory.CreateDirectory(P("out"));
            // A file left from an earlier save is emptied, not written over in part.
            File.WriteAllBytes(P("out/disk.dat"), new byte[4000000]);
            Start();
            // With nothing added, Save only shows a toast and opens no picker.
            Assert.Contains("toast: Add files before saving the image", Run("menu Save"));
            Run("menu Add files", "press Files", $"pick {P("in/a.txt")}", "wait");
            Assert.Contains("picker: folder", Run("menu Save"));
            // With no file open, the name offered is disk.
            Assert.Contains("dialog: Image file name\ntext field: disk", Run($"pick {P("out")}"));
            string screen = Run("type Mixed Case", "press OK", "wait");
            Assert.Contains("toast: Done", screen);
            Assert.Contains("1. txt  a.txt  5.00 B", screen);
            // The name gets .iso added, and out then holds only the new image, shorter than the
            // 4000000 bytes written there before.
            Assert.Equal(new[] { "Mixed Case.iso" }, Files("out"));
            Assert.True(new FileInfo(P("out/Mixed Case.iso")).Length < 4000000);

            // Saved back over its own file: Yes replaces it, and the rows are read from it.
            Write("in/b.txt", "bravo!");
            Run("menu Add files", "press Files", $"pick {P("in/b.txt")}", "wait", "menu Save", $"pick {P("out")}");
            // The opened image's own file name is offered, so OK finds that file already there and
            // asks.
            Assert.Contains("text field: Mixed Case.iso", Run("screen"));
            Assert.Contains("dialog: Save\nA file of that name is already there", Run("press OK"));
            screen = Run("press Yes", "wait");
            // b.txt joins a.txt as row 2, so the rows now come from the saved image.
            Assert.Contains("2. txt  b.txt  6.00 B", screen);
            Assert.Equal(new[] { "Mixed Case.iso" }, Files("out"));
            ISODisk saved = ISODisk.Open(new DotNetFile(P("out/Mixed Case.iso")), true);
            Assert.Equal(new[] { "a.txt", "b.txt" }, saved.RootDir.Children.Select(c => c.Name).Order());
            saved.Close();

            // Rename keeps both files, and the new one gets " (1)" before its extension.
            Run("menu Save", $"pick {P("out")}", "press OK", "press Rename", "wait");
            Assert.Equal(new[] { "Mixed Case (1).iso", "Mixed Case.iso" }, Files("out"));

            // Saved over another file: Yes replaces that file, and the opened one stays.
            Write("in/c.txt", "charlie");
            Run("menu Add files", "press Files", $"pick {P("in/c.txt")}", "wait", "menu Save", $"pick {P("out")}");
            screen = Run("type Mixed Case", "press OK", "press Yes", "wait");
            // c.txt is row 3, after a.txt and b.txt from the image that stayed open.
            Assert.Contains("3. txt  c.txt  7.00 B", screen);
            Assert.Equal(new[] { "Mixed Case (1).iso", "Mixed Case.iso" }, Files("out"));
            saved = ISODisk.Open(new DotNetFile(P("out/Mixed Case.iso")), true);
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, saved.RootDir.Children.Select(c => c.Name).Order());
            saved.Close();
        }

        [Fact]
        public void CancelledSaveKeepsTheOpenImageAndItsFile()
        {
            string image = MakeImage("keep.iso");
            byte[] before = File.ReadAllBytes(image);
            using (FileStream big = File.Create(P("big.bin")))
            {
                // 3L << 30 is 3221225472 bytes, listed as 3.00 GB, so the export runs long enough
                // for cancel to land while it is going.
                big.SetLength(3L << 30);
            }
            Start();
            Run("menu Open", $"pick {image}", "wait", "menu Add files", "press Files", $"pick {P("big.bin")}", "wait");
            // Saving to tmp under the offered name keep.iso meets the opened file itself, and Yes
            // starts replacing it.
            string screen = Run("menu Save", $"pick {tmp}", "press OK", "press Yes");
            // Polls the screen for up to 30 seconds until the export status shows, so that cancel
            // is clicked during the export.
            for (DateTime end = DateTime.Now.AddSeconds(30); !screen.Contains("status_text: Exporting") && DateTime.Now < end;)
            {
                screen = Run("screen");
            }
            Assert.Contains("status_text: Exporting", screen);
            screen = Run("click cancel_button", "wait");
            Assert.Contains("toast: Cancelled", screen);
            Assert.Contains("1. dir  1 items", screen);
            Assert.Contains("3. bin  big.bin  3.00 GB", screen);
            // After the cancel the rows stay, and keep.iso is byte for byte as before, so the
            // replace did not touch it.
            Assert.Equal(before, File.ReadAllBytes(image));
        }

        [Fact]
        public void ExtractTheImageAndOneEntry()
        {
            string image = MakeImage("test.iso");
            Directory.CreateDirectory(P("x"));
            Directory.CreateDirectory(P("y"));
            Start();
            Run("menu Open", $"pick {image}", "wait");
            Assert.Contains("picker: folder", Run("menu Extract image"));
            Assert.Contains("toast: Done", Run($"pick {P("x")}", "wait"));
            // Extracting the whole image makes a folder named after it, test, that holds the full
            // tree.
            Assert.Equal(new[] { Path.Combine("test", "a.txt"), Path.Combine("test", "dir", "b.txt") }, Files("x"));
            Assert.Equal("bravo!", File.ReadAllText(P("x/test/dir/b.txt")));

            Run("tap 2", "menu Extract", $"pick {P("y")}", "wait");
            // With row 2, a.txt, tapped, Extract writes only that file into y.
            Assert.Equal(new[] { "a.txt" }, Files("y"));
        }

        [Fact]
        public void SettingsPersistAndJolietIsReadWhenOpeningAndSaving()
        {
            string image = MakeImage("test.iso");
            Directory.CreateDirectory(P("out"));
            Start();
            string screen = Run("menu Settings");
            // Joliet starts out on.
            Assert.Contains("== Settings ==\n[x] Joliet", screen);
            Assert.Contains("[ ] Joliet", Run("click joliet_switch"));
            // With Joliet off, the names come from the plain ISO 9660 records, in upper case as
            // A.TXT.
            Assert.Contains("2. txt  A.TXT", Run("back", "menu Open", $"pick {image}", "wait"));

            Run("menu Save", $"pick {P("out")}", "type plain", "press OK", "wait");
            ISODisk saved = ISODisk.Open(new DotNetFile(P("out/plain.iso")), true);
            // The image saved with Joliet off lists only the upper-case names.
            Assert.Equal(new[] { "A.TXT", "DIR" }, saved.RootDir.Children.Select(c => c.Name).Order());
            saved.Close();

            device = new Device(typeof(ISOCraftActivity).Assembly, P("data"));
            device.Launch();
            // A new device over the same data folder still shows Joliet off and Thumbnails on, so
            // the settings were stored there.
            Assert.Contains("[ ] Joliet names (long and mixed case) when opening and saving\n[x] Thumbnails", Run("menu Settings"));
        }

        [Fact]
        public void MenuShowsLicencesPrivacyHelpAndExits()
        {
            Start();
            string screen = Run("menu Licence");
            Assert.Contains("TERMS OF USE", screen);
            // Accept on the licence opened from the menu goes straight back to the main screen.
            Assert.Equal("== ISOCraft ==\npath_text: ROOT:\\\n" + AD, Run("press Accept"));
            Assert.Contains("DiscUtils", Run("menu Open source licences"));
            Assert.Contains("dialog: Privacy policy", Run("press Close", "menu Privacy policy"));
            Assert.Contains("Open an ISO image", Run("press Accept", "menu Help"));
            Assert.Equal("(the app has ended)\n", Run("press Close", "menu Exit"));
        }

        [Fact]
        public void ImageRowsGetThumbnailsWhileTheSettingIsOn()
        {
            using (SKBitmap bitmap = new SKBitmap(200, 100))
            using (FileStream png = File.Create(P("pic.png")))
            {
                // A 200x100 PNG, whose row is shown as a 96x48 thumbnail: 96/200 is 0.48, and 100
                // × 0.48 is 48, the same 2:1 shape.
                bitmap.Encode(png, SKEncodedImageFormat.Png, 100);
            }
            File.WriteAllText(P("fake.png"), "not an image");
            Start();
            string screen = Run("menu Add files", "press Files", $"pick {P("pic.png")} {P("fake.png")}", "wait");
            // fake.png can't be decoded, so it keeps the png type label; it is row 1 because fake
            // sorts before pic.
            Assert.Contains("1. png  fake.png  12.00 B  ", screen);
            Assert.Contains("2. [thumbnail 96x48]  pic.png  ", screen);

            Run("menu Settings", "click thumbnails_switch", "back");
            // With thumbnails off, pic.png in a new list shows the png type label again.
            Assert.Contains("2. png  pic.png  ", Run("menu New", "menu Add files", "press Files", $"pick {P("pic.png")} {P("fake.png")}", "wait"));
        }
    }
}
