// A stand-in for Android: the AndroidX AppCompat, DocumentFile and RecyclerView bindings, the
// members that the app calls. DocumentFile works on this machine's files and folders, naming a
// new document as the system's document provider does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Views;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
        public ActionBar SupportActionBar { get; }

        public AppCompatActivity()
        {
            SupportActionBar = new ActionBar(this);
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        private readonly Android.App.Activity activity;

        internal ActionBar(Android.App.Activity activity)
        {
            this.activity = activity;
        }

        public string Title
        {
            get => activity.title;
            set => activity.title = value;
        }

        public void SetLogo(int resId)
        {
            // Only checks that the drawable exists; unlike Android, no logo is shown.
            Android.Content.Res.Resources.Open("drawable", "Drawable", resId).Dispose();
        }

        /// <summary>
        /// Empty here; on Android this changes what the action bar shows.
        /// </summary>
        public void SetDisplayUseLogoEnabled(bool useLogo)
        {
        }

        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }
    }
}

namespace AndroidX.DocumentFile.Provider
{
    using Uri = Android.Net.Uri;

    public class DocumentFile : Java.Lang.Object
    {
        private string path;
        private readonly string treeRoot;

        private DocumentFile(string path, string treeRoot)
        {
            this.path = Path.GetFullPath(path).TrimEnd('/');
            this.treeRoot = treeRoot;
        }

        public static DocumentFile FromTreeUri(Context context, Uri treeUri)
        {
            return new DocumentFile(treeUri.Path, Path.GetFullPath(treeUri.Path).TrimEnd('/'));
        }

        public static DocumentFile FromSingleUri(Context context, Uri singleUri)
        {
            return new DocumentFile(singleUri.Path, null);
        }

        public Uri Uri => Uri.FromPath(path);
        public string Name => Path.GetFileName(path);
        public bool IsDirectory => Directory.Exists(path);
        public bool IsFile => File.Exists(path);

        /// <summary>
        /// Null at the root of a tree and for a single document.
        /// </summary>
        public DocumentFile ParentFile => treeRoot == null || path == treeRoot ? null : new DocumentFile(Path.GetDirectoryName(path), treeRoot);

        public bool Exists()
        {
            return IsFile || IsDirectory;
        }

        public long Length()
        {
            return IsFile ? new FileInfo(path).Length : 0;
        }

        public long LastModified()
        {
            return Exists() ? new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() : 0;
        }

        /// <summary>
        /// Sorted by ordinal name here; Android lists in the provider's order.
        /// </summary>
        public DocumentFile[] ListFiles()
        {
            return Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal).Select(p => new DocumentFile(p, treeRoot)).ToArray();
        }

        public DocumentFile FindFile(string displayName)
        {
            return ListFiles().FirstOrDefault(f => f.Name == displayName);
        }

        /// <summary>
        /// mimeType is ignored here; on Android the provider may add an extension to match it.
        /// </summary>
        public DocumentFile CreateFile(string mimeType, string displayName)
        {
            string created = FreeName(path, displayName);
            File.Create(created).Dispose();
            return new DocumentFile(created, treeRoot);
        }

        public DocumentFile CreateDirectory(string displayName)
        {
            string created = FreeName(path, displayName);
            Directory.CreateDirectory(created);
            return new DocumentFile(created, treeRoot);
        }

        /// <summary>
        /// Afterwards this document stands for the renamed one. False when it is missing.
        /// </summary>
        public bool RenameTo(string displayName)
        {
            if (!Exists())
            {
                return false;
            }
            string renamed = FreeName(Path.GetDirectoryName(path), displayName);
            if (IsDirectory)
            {
                Directory.Move(path, renamed);
            }
            else
            {
                File.Move(path, renamed);
            }
            path = renamed;
            return true;
        }

        /// <summary>
        /// Gives true even when nothing was there; Android's DocumentFile gives false when the
        /// delete fails.
        /// </summary>
        public bool Delete()
        {
            if (IsDirectory)
            {
                Directory.Delete(path, true);
                return true;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// "name.ext", or "name (1).ext", "name (2).ext"... when it is taken.
        /// </summary>
        private static string FreeName(string dir, string displayName)
        {
            string name = Path.GetFileNameWithoutExtension(displayName);
            string ext = Path.GetExtension(displayName);
            string candidate = Path.Combine(dir, displayName);
            for (int i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
            {
                candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            }
            return candidate;
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    /// <summary>
    /// Binds every row at once, again whenever its adapter is notified or its layout manager is
    /// set.
    /// </summary>
    public class RecyclerView : ViewGroup
    {
        private Adapter adapter;
        private readonly List<ViewHolder> holders = new();

        public RecyclerView(Context context) : base(context)
        {
        }

        public void SetAdapter(Adapter adapter)
        {
            this.adapter = adapter;
            adapter.recyclerView = this;
            Bind();
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            holders.Clear();
            children.Clear();
            Bind();
        }

        internal void Bind()
        {
            if (adapter == null)
            {
                return;
            }
            while (holders.Count < adapter.ItemCount)
            {
                ViewHolder holder = adapter.OnCreateViewHolder(this, 0);
                holders.Add(holder);
                AddView(holder.ItemView);
            }
            for (int position = 0; position < adapter.ItemCount; position++)
            {
                holders[position].LayoutPosition = position;
                adapter.OnBindViewHolder(holders[position], position);
            }
        }

        internal View Row(int number)
        {
            return holders[number - 1].ItemView;
        }

        internal override void Render(List<string> lines)
        {
            for (int position = 0; adapter != null && position < Math.Min(adapter.ItemCount, holders.Count); position++)
            {
                List<string> texts = new List<string>();
                holders[position].ItemView.Texts(texts);
                lines.Add($"{position + 1}. {string.Join("  ", texts)}");
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal RecyclerView recyclerView;

            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public void NotifyDataSetChanged()
            {
                recyclerView?.Bind();
            }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView)
            {
                ItemView = itemView;
            }

            public View ItemView { get; }
            public int LayoutPosition { get; internal set; }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Vertical = 1;
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        /// <summary>
        /// All arguments are ignored here; rows are listed one per line whatever the span count.
        /// </summary>
        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout)
        {
        }
    }
}
