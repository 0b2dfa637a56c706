// A stand-in for Android: Android.Views, Android.Views.Animations and Android.Widget, the members
// that the app calls. Views are built from the app's layout XML and drawn by the Device as lines of
// text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.StandIn;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        internal ViewGroup parent;
        internal Activity contextMenuActivity;

        public View(Context context)
        {
        }

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public Java.Lang.Object Tag { get; set; }

        public event EventHandler Click;
        public event EventHandler LongClick;

        internal virtual void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        internal void PerformLongClick()
        {
            LongClick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the context menu of the nearest view, this one or a parent, that an activity
        /// registered for one.
        /// </summary>
        public bool ShowContextMenu()
        {
            for (View view = this; view != null; view = view.parent)
            {
                if (view.contextMenuActivity != null)
                {
                    Device.Current.ShowContextMenu(view.contextMenuActivity, view);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing in this stub, while Android runs the animation on the view.
        /// </summary>
        public void StartAnimation(Animation animation)
        {
        }

        public virtual View FindViewById(int id)
        {
            return Id == id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        /// <summary>
        /// What the view shows on the screen, or null.
        /// </summary>
        internal virtual string Shown()
        {
            return null;
        }

        /// <summary>
        /// Whether its screen line begins with its id.
        /// </summary>
        internal virtual bool Labelled => false;

        internal virtual void Render(List<string> lines)
        {
            string shown = Visibility == ViewStates.Visible ? Shown() : null;
            if (shown != null)
            {
                lines.Add(Labelled && Id != 0 ? Resources.Name("Id", Id) + ": " + shown : shown);
            }
        }

        internal virtual void Texts(List<string> texts)
        {
            string shown = Visibility == ViewStates.Visible ? Shown() : null;
            if (shown != null)
            {
                texts.Add(shown);
            }
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> children = new();

        public ViewGroup(Context context) : base(context)
        {
        }

        public void AddView(View child)
        {
            // A child that already has a parent is added anyway, unlike Android, which throws
            // IllegalStateException.
            child.parent = this;
            children.Add(child);
        }

        public override View FindViewById(int id)
        {
            return base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        }

        internal override void Render(List<string> lines)
        {
            if (Visibility == ViewStates.Visible)
            {
                children.ForEach(c => c.Render(lines));
            }
        }

        internal override void Texts(List<string> texts)
        {
            if (Visibility == ViewStates.Visible)
            {
                children.ForEach(c => c.Texts(texts));
            }
        }
    }

    public class LayoutInflater
    {
        private readonly Context context;

        private LayoutInflater(Context context)
        {
            this.context = context;
        }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            // With a root and attachToRoot true, this returns the inflated view, where Android
            // returns the root.
            View view = Build(XDocument.Load(Resources.Open("layout", "Layout", resource)).Root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
            }
            return view;
        }

        /// <summary>
        /// An element names a view class by its simple or full name; android:id, android:text and
        /// android:visibility are read.
        /// </summary>
        private View Build(XElement element)
        {
            string tag = element.Name.LocalName;
            tag = tag.Substring(tag.LastIndexOf('.') + 1);
            Type type = typeof(View).Assembly.GetTypes().First(t => t.Name == tag && typeof(View).IsAssignableFrom(t));
            View view = (View)Activator.CreateInstance(type, context);
            XNamespace android = "http://schemas.android.com/apk/res/android";
            string id = (string)element.Attribute(android + "id");
            if (id != null)
            {
                view.Id = Resources.Value("Id", id.Substring(id.IndexOf('/') + 1));
            }
            string text = (string)element.Attribute(android + "text");
            if (text != null && view is Widget.TextView textView)
            {
                textView.Text = text.StartsWith("@string/") ? context.GetString(Resources.Value("String", text.Substring(8))) : text;
            }
            view.Visibility = (string)element.Attribute(android + "visibility") switch
            {
                "gone" => ViewStates.Gone,
                "invisible" => ViewStates.Invisible,
                _ => ViewStates.Visible,
            };
            foreach (XElement child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }

    public enum ShowAsAction
    {
        Never = 0,
    }

    public interface IMenu
    {
        void Clear();
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface IContextMenu : IMenu
    {
        IContextMenu SetHeaderTitle(string title);
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetIcon(int iconRes);
        void SetShowAsAction(ShowAsAction actionEnum);
    }

    internal class Menu : IContextMenu
    {
        internal string header;
        internal readonly List<MenuItem> items = new();

        public void Clear()
        {
            items.Clear();
        }

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            // groupId and order are ignored, so items keep the order they were added in, while
            // Android sorts them by order.
            MenuItem item = new MenuItem { ItemId = itemId, Title = title };
            items.Add(item);
            return item;
        }

        public IContextMenu SetHeaderTitle(string title)
        {
            header = title;
            return this;
        }
    }

    internal class MenuItem : IMenuItem
    {
        public int ItemId { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// The icon is only opened to check that it exists; it is not kept, unlike Android.
        /// </summary>
        public IMenuItem SetIcon(int iconRes)
        {
            Resources.Open("drawable", "Drawable", iconRes).Dispose();
            return this;
        }

        /// <summary>
        /// Ignored in this stub.
        /// </summary>
        public void SetShowAsAction(ShowAsAction actionEnum)
        {
        }
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
    }

    public static class AnimationUtils
    {
        public static Animation LoadAnimation(Context context, int id)
        {
            // The resource is only checked to exist, and the animation returned is empty, unlike
            // Android's, which holds what the resource describes.
            Resources.Open("anim", "Animation", id).Dispose();
            return new Animation();
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";

        internal override string Shown() => string.IsNullOrEmpty(Text) ? null : Text;

        internal override bool Labelled => true;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : TextView
    {
        public CompoundButton(Context context) : base(context)
        {
        }

        private bool isChecked;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                }
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }

        internal override string Shown() => (Checked ? "[x] " : "[ ] ") + Text;

        internal override bool Labelled => false;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public int Progress { get; set; }

        internal override string Shown() => Progress + "%";

        internal override bool Labelled => true;
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        private Bitmap bitmap;

        public ImageView(Context context) : base(context)
        {
        }

        public void SetImageBitmap(Bitmap bm)
        {
            bitmap = bm;
        }

        public void SetImageResource(int resId)
        {
            // The drawable is only checked to exist, and the view then shows nothing, unlike
            // Android, which draws it.
            Content.Res.Resources.Open("drawable", "Drawable", resId).Dispose();
            bitmap = null;
        }

        /// <summary>
        /// Both overloads ignore the filter here, while Android tints the image.
        /// </summary>
        public void SetColorFilter(ColorFilter cf)
        {
        }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
        }

        internal override string Shown() => bitmap == null ? null : $"[thumbnail {bitmap.Width}x{bitmap.Height}]";
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // duration is ignored here, while Android shows the toast for a short or a long time.
            return new Toast(text);
        }

        public void Show()
        {
            Device.Current.ShowToast(text);
        }
    }
}
