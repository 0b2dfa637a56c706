// A stand-in for Android: Android.App, Android.Content, Android.Content.PM, Android.OS,
// Android.Runtime and Android.Provider, the members that the app calls. Activities, services,
// dialogs and pickers are run by the Device.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// Imitates the Android classes the app uses: attributes, activities, services, alert dialogs,
    /// contexts and intents. Each real effect, such as starting, finishing, showing or binding, is
    /// handed to the current Device, which drives the app by calling Create, DeliverResult and the
    /// menu callbacks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public static class Application
    {
        public static Context Context { get; internal set; }
    }

    public class Activity : Context
    {
        internal View content;
        internal string title;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        internal void Create()
        {
            OnCreate(null);
        }

        public void SetContentView(int layoutResID)
        {
            content = LayoutInflater.From(this).Inflate(layoutResID, null, false);
        }

        public View FindViewById(int id)
        {
            return content?.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public virtual bool OnPrepareOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
        }

        public virtual bool OnContextItemSelected(IMenuItem item)
        {
            return false;
        }

        public void RegisterForContextMenu(View view)
        {
            view.contextMenuActivity = this;
        }

        public void RunOnUiThread(Action action)
        {
            Device.Current.RunOnUiThread(action);
        }

        public void RunOnUiThread(Java.Lang.IRunnable action)
        {
            Device.Current.RunOnUiThread(action.Run);
        }

        /// <summary>
        /// Finish only drops the activity from the device's stack at once; unlike Android, no
        /// pause, stop or destroy callbacks follow.
        /// </summary>
        public virtual void Finish()
        {
            Device.Current.Finish(this);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Current.StartActivityForResult(this, intent, requestCode);
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void DeliverResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        [Obsolete]
        public virtual void OnBackPressed()
        {
            Finish();
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }
    }

    public class AlertDialog
    {
        internal string title;
        internal string message;
        internal View view;
        internal bool cancelable = true;
        internal readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler, int Which)> buttons = new();

        public class Builder
        {
            private readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.view = view;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons.Add((text, handler, -1));
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons.Add((text, handler, -2));
                return this;
            }

            public AlertDialog Show()
            {
                Device.Current.ShowDialog(dialog);
                return dialog;
            }
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Resources Resources { get; } = new Resources();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        /// <summary>
        /// Each call builds a fresh SharedPreferences that reads the file again and ignores the
        /// mode, whereas Android hands out one shared instance per name.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new SharedPreferences(name);
        }

        public void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent);
        }

        /// <summary>
        /// The flags are ignored and true is returned every time, whereas Android returns false
        /// when the service can't be bound.
        /// </summary>
        public bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            Device.Current.BindService(this, service, conn);
            return true;
        }

        public void UnbindService(IServiceConnection conn)
        {
            Device.Current.UnbindService(conn);
        }
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class ComponentName : Java.Lang.Object
    {
        internal ComponentName()
        {
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        internal DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";

        internal readonly Dictionary<string, object> extras = new();
        internal Type component;

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            component = type;
        }

        public string Action { get; }
        public string Type { get; private set; }
        public Net.Uri Data { get; internal set; }
        public ClipData ClipData { get; internal set; }

        /// <summary>
        /// The category is dropped here, while Android adds it to the intent's categories.
        /// </summary>
        public Intent AddCategory(string category)
        {
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, Net.Uri value)
        {
            extras[name] = value;
            return this;
        }
    }

    public class ClipData : Java.Lang.Object
    {
        private readonly List<Item> items = new();

        internal ClipData(IEnumerable<Net.Uri> uris)
        {
            foreach (Net.Uri uri in uris)
            {
                items.Add(new Item { Uri = uri });
            }
        }

        public int ItemCount => items.Count;

        public Item GetItemAt(int index)
        {
            return items[index];
        }

        public class Item : Java.Lang.Object
        {
            public Net.Uri Uri { get; internal set; }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// The app's resource ids are constants here, so there is nothing to update.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Provider
{
    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";
    }
}
