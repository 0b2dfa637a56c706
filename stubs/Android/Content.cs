// A stand-in for Android: resources read from the app assembly's embedded Resources/ folder, the
// content resolver over file:// URIs, shared preferences kept in the device's data folder, and
// Android.Net.Uri.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Android.OS;
using Android.StandIn;
using Microsoft.Win32.SafeHandles;

namespace Android.Content.Res
{
    public class Resources
    {
        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        private static Dictionary<string, string> strings;

        /// <summary>
        /// The app's Resource.KIND class, e.g. Resource.String.
        /// </summary>
        private static Type Kind(string kind)
        {
            return Device.Current.App.GetTypes().First(t => t.Name == "Resource" && t.DeclaringType == null).GetNestedType(kind);
        }

        internal static string Name(string kind, int id)
        {
            FieldInfo field = Kind(kind)?.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id);
            return field != null ? field.Name : throw new NotFoundException($"Resource ID #0x{id:x}");
        }

        internal static int Value(string kind, string name)
        {
            return (int)(Kind(kind).GetField(name)?.GetRawConstantValue() ?? throw new NotFoundException($"{kind} {name}"));
        }

        /// <summary>
        /// Opens Resources/FOLDER/NAME.* from the app assembly.
        /// </summary>
        internal static Stream Open(string folder, string kind, int id)
        {
            return Open(folder, Name(kind, id));
        }

        private static Stream Open(string folder, string name)
        {
            string path = Device.Current.App.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith($"Resources/{folder}/{name}."));
            return path != null ? Device.Current.App.GetManifestResourceStream(path) : throw new NotFoundException($"{folder}/{name}");
        }

        public string GetString(int id)
        {
            if (strings == null)
            {
                XDocument xml = XDocument.Load(Open("values", "strings"));
                strings = xml.Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"),
                    e => e.Value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\""));
            }
            string name = Name("String", id);
            return strings.TryGetValue(name, out string value) ? value : throw new NotFoundException("string/" + name);
        }

        public Stream OpenRawResource(int id)
        {
            return Open("raw", "Raw", id);
        }
    }
}

namespace Android.Content
{
    public class ContentResolver
    {
        /// <summary>
        /// As from a document provider, the stream can't seek.
        /// </summary>
        public Stream OpenInputStream(Net.Uri uri)
        {
            return new PipeStream(File.OpenRead(uri.Path));
        }

        /// <summary>
        /// Mode "w", which some providers open without truncating: a shorter write leaves the old
        /// tail. The stream can't seek.
        /// </summary>
        public Stream OpenOutputStream(Net.Uri uri)
        {
            return new PipeStream(new FileStream(uri.Path, FileMode.OpenOrCreate, FileAccess.Write));
        }

        /// <summary>
        /// Modes "r", "w", "wt", "rw" and "rwt"; "t" truncates.
        /// </summary>
        public ParcelFileDescriptor OpenFileDescriptor(Net.Uri uri, string mode)
        {
            // Any other mode string is accepted and read by its letters, whereas Android rejects
            // an unknown mode.
            FileAccess access = mode.Contains('w') ? (mode.Contains('r') ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
            FileMode fileMode = mode.Contains('t') ? FileMode.Truncate : FileMode.Open;
            return new ParcelFileDescriptor(File.OpenHandle(uri.Path, fileMode, access, FileShare.ReadWrite));
        }

        private class PipeStream : Stream
        {
            private readonly Stream stream;

            public PipeStream(Stream stream)
            {
                this.stream = stream;
            }

            public override bool CanRead => stream.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => stream.CanWrite;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => stream.Flush();
            public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    stream.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
    }

    /// <summary>
    /// Kept as DATA/shared_prefs/NAME.json, so a later launch with the same data folder reads them.
    /// </summary>
    internal class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new();

        public SharedPreferences(string name)
        {
            path = System.IO.Path.Combine(Device.Current.DataDir, "shared_prefs", name + ".json");
            if (File.Exists(path))
            {
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            }
        }

        public string GetString(string key, string defValue)
        {
            return values.TryGetValue(key, out string value) ? value : defValue;
        }

        public bool GetBoolean(string key, bool defValue)
        {
            // A PutString value that parses as a bool is read here, where Android throws
            // ClassCastException.
            return values.TryGetValue(key, out string value) ? bool.Parse(value) : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            // Edits go straight into the live values and show in reads before Apply, unlike
            // Android's editor.
            return this;
        }

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            values[key] = value;
            return this;
        }

        public ISharedPreferencesEditor PutBoolean(string key, bool value)
        {
            values[key] = value.ToString();
            return this;
        }

        /// <summary>
        /// The file is written before Apply returns, whereas Android's apply writes to disk in the
        /// background.
        /// </summary>
        public void Apply()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}

namespace Android.OS
{
    public class ParcelFileDescriptor : Java.Lang.Object
    {
        private readonly SafeFileHandle handle;

        internal ParcelFileDescriptor(SafeFileHandle handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// Hands the descriptor over to the caller, who closes it.
        /// </summary>
        public int DetachFd()
        {
            int fd = (int)handle.DangerousGetHandle();
            handle.SetHandleAsInvalid();
            return fd;
        }

        public void Close()
        {
            handle.Dispose();
        }
    }
}

namespace Android.Net
{
    /// <summary>
    /// file:// URIs of this machine's files and folders, standing for a provider's content URIs.
    /// </summary>
    public class Uri : Java.Lang.Object
    {
        private readonly string uri;

        private Uri(string uri)
        {
            this.uri = uri;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        internal static Uri FromPath(string path)
        {
            return new Uri("file://" + System.IO.Path.GetFullPath(path).TrimEnd('/'));
        }

        public string Path => uri.StartsWith("file://") ? uri.Substring("file://".Length) : uri;

        public override string ToString()
        {
            return uri;
        }
    }
}
