// A stand-in for Android: the device. It launches the app's MainLauncher activity, keeps the
// activity stack and the UI thread's queue, shows toasts, dialogs, menus and document pickers, and
// prints the screen after each command. The thread that creates it is the UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace Android.StandIn
{
    /// <summary>
    /// Drives the app as a phone controlled by text commands. Launch and Run each perform one
    /// action on the UI thread, drain the work posted from other threads, and return Screen's
    /// rendering of the top activity, the toasts, the last dialog, an open menu and any pending
    /// picker, with an error line if the action threw. The dialogs, menu and picker decide which
    /// commands are accepted. Wait keeps draining until the queue, the pool and the background work
    /// counted through the owner AsyncLocal stay idle for five 20 ms rounds in a row.
    /// </summary>
    public class Device
    {
        internal static Device Current { get; private set; }

        /// <summary>
        /// Work that a device's UI thread started, directly or through other work, and that is
        /// running now: its execution context flows into each thread-pool item and task.
        /// </summary>
        private static int working;
        private static readonly AsyncLocal<Device> owner = new AsyncLocal<Device>(change =>
        {
            if (change.ThreadContextChanged)
            {
                Interlocked.Add(ref working, (change.CurrentValue != null ? 1 : 0) - (change.PreviousValue != null ? 1 : 0));
            }
        });

        internal Assembly App { get; }
        internal string DataDir { get; }

        private readonly Thread uiThread = Thread.CurrentThread;
        private readonly ConcurrentQueue<System.Action> queue = new();
        private readonly List<Activity> activities = new();
        private readonly List<AlertDialog> dialogs = new();
        private readonly List<string> toasts = new();
        private readonly Dictionary<IServiceConnection, Service> services = new();
        private Views.Menu menu;
        private Activity menuActivity;
        private bool contextMenu;
        private (Activity Activity, Intent Intent, int RequestCode)? picker;

        public Device(Assembly app, string dataDir)
        {
            App = app;
            DataDir = dataDir;
            Current = this;
            owner.Value = this;
            Application.Context = new Context();
            // As on a phone, the app's background work starts at once rather than after the
            // thread pool has grown.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 32), ports);
        }

        public bool Ended => activities.Count == 0;

        private Activity Top => activities.Last();

        /// <summary>
        /// Starts the activity marked MainLauncher and returns the screen.
        /// </summary>
        public string Launch()
        {
            return Do(() => Start(App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
        }

        /// <summary>
        /// Runs one typed command and returns the screen.
        /// </summary>
        public string Run(string command)
        {
            string[] parts = command.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            return Do(() =>
            {
                bool covered = picker != null || dialogs.Count > 0;
                switch (parts[0])
                {
                    case "menu" when picker == null && dialogs.Count == 0:
                        if (menu == null)
                        {
                            menu = new Views.Menu();
                            menuActivity = Top;
                            contextMenu = false;
                            if (!Top.OnPrepareOptionsMenu(menu))
                            {
                                menu = null;
                            }
                        }
                        if (arg != "")
                        {
                            Choose(arg);
                        }
                        break;
                    case "tap" when !covered:
                        Row(arg).PerformClick();
                        break;
                    case "hold" when !covered:
                        Row(arg).PerformLongClick();
                        break;
                    case "click" when !covered:
                        (Top.FindViewById(Resources.Value("Id", arg)) ?? throw new ArgumentException("no view " + arg)).PerformClick();
                        break;
                    case "type" when dialogs.Count > 0:
                        ((EditText)dialogs.Last().view).Text = arg;
                        break;
                    case "press" when dialogs.Count > 0:
                        Press(arg);
                        break;
                    case "pick" when picker != null:
                        Pick(arg);
                        break;
                    case "back":
                        Back();
                        break;
                    case "wait":
                        Wait();
                        break;
                    case "screen":
                        break;
                    default:
                        throw new ArgumentException(covered ? "not now: a dialog or picker is open" : "unknown command: " + command);
                }
            });
        }

        private string Do(System.Action action)
        {
            string error = null;
            try
            {
                action();
                Drain();
            }
            catch (Exception e)
            {
                error = "error: " + (e is TargetInvocationException ? e.InnerException : e).Message;
            }
            return Screen() + (error != null ? error + "\n" : "");
        }

        private void Start(Type type)
        {
            Activity activity = (Activity)Activator.CreateInstance(type);
            string label = type.GetCustomAttribute<ActivityAttribute>()?.Label;
            activity.title = label != null && label.StartsWith("@string/") ? activity.GetString(Resources.Value("String", label.Substring(8))) : label;
            activities.Add(activity);
            activity.Create();
        }

        private View Row(string number)
        {
            return FindRecyclerView(Top.content)?.Row(int.Parse(number)) ?? throw new ArgumentException("no list");
        }

        private static RecyclerView FindRecyclerView(View view)
        {
            return view as RecyclerView ?? (view as ViewGroup)?.children.Select(FindRecyclerView).FirstOrDefault(r => r != null);
        }

        private void Choose(string title)
        {
            Views.MenuItem item = menu?.items.FirstOrDefault(i => string.Equals(i.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no menu item " + title);
            Activity activity = menuActivity;
            bool context = contextMenu;
            menu = null;
            if (context)
            {
                activity.OnContextItemSelected(item);
            }
            else
            {
                activity.OnOptionsItemSelected(item);
            }
        }

        private void Press(string text)
        {
            AlertDialog dialog = dialogs.Last();
            var button = dialog.buttons.FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            if (button.Text == null)
            {
                throw new ArgumentException("no button " + text);
            }
            dialogs.Remove(dialog);
            button.Handler?.Invoke(dialog, new DialogClickEventArgs(button.Which));
        }

        /// <summary>
        /// Answers the picker with files or a folder (paths with spaces in double quotes), or
        /// dismisses it when none is given.
        /// </summary>
        private void Pick(string arg)
        {
            var (activity, intent, requestCode) = picker.Value;
            List<Net.Uri> uris = Regex.Matches(arg, "\"[^\"]*\"|\\S+").Select(m => Net.Uri.FromPath(m.Value.Trim('"'))).ToList();
            bool several = intent.extras.TryGetValue(Intent.ExtraAllowMultiple, out object multiple) && (bool)multiple;
            if (uris.Count > 1 && (!several || intent.Action == Intent.ActionOpenDocumentTree))
            {
                throw new ArgumentException("pick one");
            }
            picker = null;
            if (uris.Count == 0)
            {
                activity.DeliverResult(requestCode, Result.Canceled, null);
                return;
            }
            Intent data = new Intent((string)null);
            if (uris.Count == 1)
            {
                data.Data = uris[0];
            }
            else
            {
                data.ClipData = new ClipData(uris);
            }
            activity.DeliverResult(requestCode, Result.Ok, data);
        }

        private void Back()
        {
            if (picker != null)
            {
                Pick("");
            }
            else if (menu != null)
            {
                menu = null;
            }
            else if (dialogs.Count > 0)
            {
                if (dialogs.Last().cancelable)
                {
                    dialogs.RemoveAt(dialogs.Count - 1);
                }
            }
            else
            {
#pragma warning disable CS0612 // OnBackPressed is deprecated on Android too, and still called.
                Top.OnBackPressed();
#pragma warning restore CS0612
            }
        }

        /// <summary>
        /// Runs the UI thread's queue until it stays empty and no background work runs or waits to
        /// run, for 100 ms in a row.
        /// </summary>
        private void Wait()
        {
            for (int idle = 0; idle < 5;)
            {
                idle = Drain() || Volatile.Read(ref working) > 0 || ThreadPool.PendingWorkItemCount > 0 ? 0 : idle + 1;
                Thread.Sleep(20);
            }
        }

        private bool Drain()
        {
            bool ran = false;
            while (queue.TryDequeue(out System.Action action))
            {
                ran = true;
                action();
            }
            return ran;
        }

        public string Screen()
        {
            List<string> lines = new List<string>();
            if (Ended)
            {
                lines.Add("(the app has ended)");
            }
            else
            {
                lines.Add("== " + Top.title + " ==");
                Top.content?.Render(lines);
            }
            lock (toasts)
            {
                lines.AddRange(toasts.Select(t => "toast: " + t));
                toasts.Clear();
            }
            if (dialogs.Count > 0)
            {
                AlertDialog dialog = dialogs.Last();
                lines.Add("dialog: " + dialog.title);
                if (dialog.message != null)
                {
                    lines.Add(dialog.message);
                }
                if (dialog.view is EditText field)
                {
                    lines.Add("text field: " + field.Text);
                }
                lines.Add("buttons: " + string.Join(" ", dialog.buttons.Select(b => $"[{b.Text}]")));
            }
            if (menu != null)
            {
                lines.Add((contextMenu ? "context menu: " + menu.header : "menu:") + " " + string.Join(" | ", menu.items.Select(i => i.Title)));
            }
            if (picker != null)
            {
                Intent intent = picker.Value.Intent;
                bool tree = intent.Action == Intent.ActionOpenDocumentTree;
                bool several = !tree && intent.extras.TryGetValue(Intent.ExtraAllowMultiple, out object multiple) && (bool)multiple;
                intent.extras.TryGetValue(Provider.DocumentsContract.ExtraInitialUri, out object initial);
                lines.Add($"picker: {(tree ? "folder" : several ? "documents, several allowed" : "document")}"
                    + (tree ? "" : ", type " + intent.Type) + (initial != null ? ", at " + initial : ""));
            }
            return string.Join("\n", lines) + "\n";
        }

        internal void RunOnUiThread(System.Action action)
        {
            if (Thread.CurrentThread == uiThread)
            {
                action();
            }
            else
            {
                queue.Enqueue(action);
            }
        }

        internal void StartActivity(Intent intent)
        {
            Start(intent.component);
        }

        internal void StartActivityForResult(Activity activity, Intent intent, int requestCode)
        {
            // Every intent started for a result is taken as a document picker awaiting a pick
            // command, whatever its action, whereas Android launches the activity the intent
            // resolves to.
            picker = (activity, intent, requestCode);
        }

        internal void Finish(Activity activity)
        {
            activities.Remove(activity);
        }

        internal void ShowToast(string text)
        {
            lock (toasts)
            {
                toasts.Add(text);
            }
        }

        internal void ShowDialog(AlertDialog dialog)
        {
            dialogs.Add(dialog);
        }

        internal void ShowContextMenu(Activity activity, View view)
        {
            menu = new Views.Menu();
            menuActivity = activity;
            contextMenu = true;
            activity.OnCreateContextMenu(menu, view, null);
        }

        /// <summary>
        /// Creates the service at once; the connection is told later, on the UI thread.
        /// </summary>
        internal void BindService(Context context, Intent intent, IServiceConnection connection)
        {
            // A new service instance is created for each binding, whereas Android creates one
            // service and shares it among all clients bound to it.
            Service service = (Service)Activator.CreateInstance(intent.component);
            service.OnCreate();
            IBinder binder = service.OnBind(intent);
            lock (services)
            {
                services[connection] = service;
            }
            queue.Enqueue(() => connection.OnServiceConnected(new ComponentName(), binder));
        }

        internal void UnbindService(IServiceConnection connection)
        {
            Service service;
            lock (services)
            {
                if (!services.Remove(connection, out service))
                {
                    return;
                }
            }
            // The service is destroyed as soon as its one connection unbinds; on Android it is
            // destroyed only after the last client unbinds.
            service.OnDestroy();
        }
    }
}
