/*
 * Binds a list of ISOFile entries to RecyclerView rows that show a name, a short extension badge,
 * size and date, and an icon or thumbnail. Binding fills the cheap fields at once on the UI thread
 * and tags the image view with the file path. It then queues a task on a bounded deque and submits
 * a runnable to a four-thread pool, which fills in metadata and builds video or image thumbnails.
 * Results go back through RunOnUiThread and are applied only if the view's tag still matches,
 * because recycled rows may have been rebound meanwhile. Thumbnails live in a static path-keyed
 * cache shared by all adapters, which is emptied whole once its byte total passes 100 MB.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using ISOCraft.Model;
using ISOCraft.Utils;
using ISOCraft.Android.Utils;
using static Android.Views.View;

namespace ISOCraft.Android.Main
{
    class FileAdapter : RecyclerView.Adapter
    {
        private static readonly string TAG = typeof(FileAdapter).Name;
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes; when the total goes past this, the whole cache is
        /// dropped rather than trimmed.
        /// </summary>
        private const int MAX_CACHE_SIZE = 100 * 1024 * 1024;
        /// <summary>
        /// Maps a file path to its bitmap. A null value records that no thumbnail came out, so the
        /// icon is reused and generation is not retried until the cache is cleared.
        /// </summary>
        private static ConcurrentDictionary<string, Bitmap> cache = new ConcurrentDictionary<string, Bitmap>();
        private Java.Util.Concurrent.IExecutorService executor = Java.Util.Concurrent.Executors.NewFixedThreadPool(4);
        /// <summary>
        /// Holds pending ThumbnailTask objects with the newest at the front; OnBindViewHolder trims
        /// it to 15 so fast scrolling drops work for rows that scrolled away.
        /// </summary>
        private Java.Util.Concurrent.LinkedBlockingDeque thumbnailTasks = new Java.Util.Concurrent.LinkedBlockingDeque();
        private List<ISOFile> items;
        private LayoutInflater inflater;
        private Func<int, bool> itemClicked;
        private Activity activity;
        /// <summary>
        /// Written by the ViewHolder click handlers and read back through GetPosition.
        /// </summary>
        private int lastPositionPressed;
        /// <summary>
        /// Static, as the cache it measures is, so ClearCache resets it too.
        /// </summary>
        private static int cacheSize = 0;
        /// <summary>
        /// Layout resource that OnCreateViewHolder inflates, so SetItemLayout must run before the
        /// RecyclerView creates rows.
        /// </summary>
        private int itemLayout = 0;

        /// <summary>
        /// Derives from a Java object type so instances can be stored in the Java deque. It carries
        /// the row, the file, the path tag set at bind time and whether the cache already supplied
        /// the icon.
        /// </summary>
        private class ThumbnailTask : Java.Util.LinkedList
        {
            public ViewHolder viewHolder;
            public ISOFile file;
            public string tag;
            public bool hasCache;

            public ThumbnailTask(ViewHolder viewHolder, ISOFile file, string tag, bool hasCache)
            {
                this.viewHolder = viewHolder;
                this.file = file;
                this.tag = tag;
                this.hasCache = hasCache;
            }
        }

        public FileAdapter(Activity activity, List<ISOFile> items, Func<int, bool> itemClicked)
        {
            this.items = items;
            this.inflater = LayoutInflater.From(activity);
            this.itemClicked = itemClicked;
            this.activity = activity;
        }

        public void SetItemLayout(int itemLayout)
        {
            this.itemLayout = itemLayout;
        }

        public override int ItemCount => items.Count;

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ViewHolder viewHolder = holder as ViewHolder;

            ISOFile file = null;
            string tag = null;
            bool hasCache = false;

            try
            {
                file = items.ElementAt(position);

                string formattedName = file.GetFormattedName();
                string extension = FileUtils.GetExtensionFromFileName(formattedName).ToLower();

                // The badge only fits short extensions: "iso" is shown, while "jpeg" leaves the
                // badge blank.
                if (extension.Length <= 3)
                {
                    viewHolder.extension.Text = extension;
                }
                else
                {
                    viewHolder.extension.Text = "";
                }
                viewHolder.filename.Text = formattedName;
                viewHolder.size.Text = "";
                viewHolder.date.Text = "";

                // The path tag is what the async callbacks compare against to tell whether this
                // row still shows this file.
                tag = file.Path;
                viewHolder.thumbnail.Tag = tag;

                if (!file.IsDirectory)
                {
                    // Clears any bitmap left over from the file this recycled row showed before.
                    viewHolder.thumbnail.SetImageBitmap(null);
                }
                else
                {
                    viewHolder.thumbnail.SetImageResource(Resource.Drawable.ic_folder_black_24dp);
                    viewHolder.thumbnail.SetColorFilter(null);
                }

                if (!file.IsDirectory)
                {
                    UpdateFileIcon(viewHolder, extension);
                    // True whenever the path has an entry, even a null one, which tells the worker
                    // to skip thumbnail generation.
                    hasCache = UpdateIconFromCache(viewHolder, tag, extension);
                }
            }
            catch (Exception e)
            {
                e.PrintStackTrace();
            }

            // Queued even if the block above threw; a null file then fails inside the runnable and
            // is caught there.
            thumbnailTasks.AddFirst(new ThumbnailTask(viewHolder, file, tag, hasCache));

            // For example, 20 rows bound in quick succession leave only the latest 15 tasks; the
            // surplus runnables find the deque empty and do nothing.
            while (thumbnailTasks.Size() > 15)
            {
                thumbnailTasks.RemoveLast();
            }

            executor.Submit(new Java.Lang.Runnable(() =>
            {
                try
                {
                    // Each runnable takes whatever task is newest when it runs, not necessarily
                    // the one queued by its own bind, so recently shown rows are served first.
                    if (thumbnailTasks.Size() > 0)
                    {
                        ThumbnailTask thumbnail = (ThumbnailTask)thumbnailTasks.RemoveFirst();
                        UpdateAttributes(thumbnail.viewHolder, thumbnail.file, thumbnail.tag);
                        // Generation is skipped when the cache already answered, when there is no
                        // tag, or for directories.
                        if (!thumbnail.hasCache && thumbnail.tag != null && !thumbnail.file.IsDirectory)
                        {
                            UpdateThumbnail(thumbnail.viewHolder, thumbnail.file, thumbnail.tag);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.PrintStackTrace();
                }
            }));
        }

        /// <summary>
        /// Runs on a pool thread so reading file metadata stays off the UI thread; the texts are
        /// applied later only if the row still shows this path.
        /// </summary>
        private void UpdateAttributes(ViewHolder viewHolder, ISOFile file, string tag)
        {
            string modifiedString = DateUtils.GetDate(file.LastModified());
            string bytesString = null;
            if (!file.IsDirectory)
            {
                bytesString = ByteUtils.GetBytes(file.Length(), 2);
            }
            else
            {
                // Directories show their child count, for example "12 items", instead of a byte
                // size.
                bytesString = file.Children.Count.ToString() + " items";
            }

            activity.RunOnUiThread(() =>
            {
                if ((string)viewHolder.thumbnail.Tag == tag)
                {
                    viewHolder.date.Text = modifiedString;
                    viewHolder.size.Text = bytesString;
                }
            });
        }

        /// <summary>
        /// Applies a cached entry: a null bitmap falls back to the tinted file icon, otherwise the
        /// thumbnail is shown.
        /// </summary>
        private bool UpdateIconFromCache(ViewHolder viewHolder, string tag, string ext)
        {
            if (cache.ContainsKey(tag))
            {
                Bitmap cachedBitmap = cache[tag];
                if (cachedBitmap == null)
                {
                    UpdateFileIcon(viewHolder, ext);
                }
                else
                {
                    UpdateThumbnailIcon(viewHolder, cache[tag]);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// A real thumbnail replaces the badge, so the extension text is hidden and emptied and the
        /// tint removed.
        /// </summary>
        private void UpdateThumbnailIcon(ViewHolder viewHolder, Bitmap bitmap)
        {
            viewHolder.thumbnail.SetImageBitmap(bitmap);
            viewHolder.thumbnail.SetColorFilter(null);
            viewHolder.extension.Visibility = ViewStates.Gone;
            viewHolder.extension.Text = "";
        }

        /// <summary>
        /// Generic file icon tinted per extension, with the badge made visible again in case a
        /// thumbnail had hidden it.
        /// </summary>
        private void UpdateFileIcon(ViewHolder viewHolder, string extension)
        {
            viewHolder.thumbnail.SetImageResource(Resource.Drawable.ic_file_black);
            Color color = GetFileColorFromExtension(extension);
            viewHolder.thumbnail.SetColorFilter(color, PorterDuff.Mode.Multiply);
            viewHolder.extension.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Takes the first three bytes of the MD5 hash of the extension as RRGGBB; bytes 1A 2B 3C
        /// would give "#1A2B3C". The same extension therefore always gets the same tint.
        /// </summary>
        private Color GetFileColorFromExtension(string extension)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(extension);
            byte[] hash = md5.ComputeHash(inputBytes);

            Java.Lang.StringBuilder sb = new Java.Lang.StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return Color.ParseColor("#" + sb.ToString().Substring(0, 6));
        }

        /// <summary>
        /// Called on a pool thread: it loads the bitmap there, then posts the view update to the UI
        /// thread.
        /// </summary>
        private void UpdateThumbnail(ViewHolder viewHolder, ISOFile file, string tag)
        {
            Bitmap bitmap = null;
            string ext = FileUtils.GetExtensionFromFileName(file.Name).ToLower();
            try
            {
                bitmap = GetFileThumbnail(file);
            }
            catch (Exception e)
            {
                e.PrintStackTrace();
            }

            activity.RunOnUiThread(new Java.Lang.Runnable(() =>
            {
                try
                {
                    // Checked again on the UI thread because the row may have been rebound to
                    // another file while the bitmap loaded.
                    string currentTag = (string)viewHolder.thumbnail.Tag;
                    if (currentTag.Equals(tag))
                    {
                        if (bitmap == null)
                        {
                            UpdateFileIcon(viewHolder, ext);
                        }
                        else
                        {
                            // Only a real thumbnail fades in; the fallback icon appears without
                            // animation.
                            Animation fadeInAnimation = AnimationUtils.LoadAnimation(activity, Resource.Animation.fade_in);
                            viewHolder.thumbnail.StartAnimation(fadeInAnimation);
                            UpdateThumbnailIcon(viewHolder, bitmap);
                        }
                    }
                }
                catch (Exception e)
                {
                    e.PrintStackTrace();
                }
            }));
        }

        public void ResetCache()
        {
            cacheSize = 0;
            cache.Clear();
        }

        private Bitmap GetFileThumbnail(ISOFile file)
        {
            string path = file.Path;
            Bitmap bitmap = null;

            string extension = FileUtils.GetExtensionFromFileName(file.Name).ToLower();

            // With thumbnails turned off, or for other extensions, the bitmap stays null and is
            // still cached as null.
            if (Src.Settings.ISOSettings.getInstance().GetShowThumbnails())
            {
                if (extension.Equals("mp4"))
                {
                    bitmap = Image.Thumbnails.GetVideoThumbnail(file);
                }
                else if (extension.Equals("png") || extension.Equals("jpg") || extension.Equals("bmp") || extension.Equals("webp") || extension.Equals("gif"))
                {
                    bitmap = Image.Thumbnails.GetImageThumbnail(file);
                }
            }

            // The limit is checked before adding, so the total can go past it by one bitmap until
            // the next insert clears everything.
            CheckCacheSize();
            AddBitmapToCache(path, bitmap);
            return bitmap;
        }

        private void AddBitmapToCache(string path, Bitmap bitmap)
        {
            cache[path] = bitmap;
            if (bitmap != null)
            {
                // Pool threads add at the same time.
                System.Threading.Interlocked.Add(ref cacheSize, bitmap.AllocationByteCount);
            }
        }

        private void CheckCacheSize()
        {
            if (cacheSize > MAX_CACHE_SIZE)
            {
                ResetCache();
            }
        }

        /// <summary>
        /// Each holder gets the click callback and this adapter so its handlers can record the
        /// pressed position.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View view = inflater.Inflate(itemLayout, parent, false);
            return new ViewHolder(view, itemClicked, this);
        }

        public int GetPosition()
        {
            return lastPositionPressed;
        }

        /// <summary>
        /// Static counterpart of ResetCache, usable without an adapter instance; both clear the
        /// shared cache and counter.
        /// </summary>
        public static void ClearCache()
        {
            cacheSize = 0;
            cache.Clear();
        }

        public class ViewHolder : RecyclerView.ViewHolder
        {
            private FileAdapter adapter;
            public ImageView thumbnail;
            public TextView filename;
            public TextView extension;
            public TextView size;
            public TextView date;

            public ViewHolder(View itemView, Func<int, bool> itemClicked, FileAdapter adapter) : base(itemView)
            {
                this.adapter = adapter;

                thumbnail = itemView.FindViewById<ImageView>(Resource.Id.icon);
                filename = itemView.FindViewById<TextView>(Resource.Id.filename);
                extension = itemView.FindViewById<TextView>(Resource.Id.extension);
                size = itemView.FindViewById<TextView>(Resource.Id.size);
                date = itemView.FindViewById<TextView>(Resource.Id.date);

                // The callback returns true when it handled the click; otherwise, or with no
                // callback, the position is stored and the row's context menu opens.
                itemView.Click += (sender, e) =>
                {
                    if (itemClicked == null || !itemClicked(LayoutPosition))
                    {
                        adapter.lastPositionPressed = LayoutPosition;
                        itemView.ShowContextMenu();
                    }
                };
                // A long press always stores the position and opens the context menu, bypassing
                // the click callback.
                itemView.LongClick += (sender, e) =>
                {
                    adapter.lastPositionPressed = LayoutPosition;
                    itemView.ShowContextMenu();
                };
            }
        }
    }
}
