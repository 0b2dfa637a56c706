/*
 * Runs an ISO image editor: it keeps an in-memory ISODisk, shows the children of the current
 * directory in a RecyclerView, and routes options-menu and context-menu choices to import, export,
 * extract, rename and remove operations. Long jobs go through ISOCraftService: if the connection
 * is bound the call goes straight to the service, otherwise a PendingAction is stored, the service
 * is bound, and ServiceBound replays that action once connected. Storage Access Framework prompts
 * return in OnActivityResult by request code, so the target file, folder or file list is saved in
 * a field first and read back by the later callback. Progress and status handlers update views
 * through RunOnUiThread, and the image size is counted on a task with a cancellation token so that
 * only the newest count finishes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Ads;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DocumentFile.Provider;
using AndroidX.RecyclerView.Widget;
using ISOCraft.Model;
using ISOCraft.Android.FS;
using ISOCraft.Android.License;
using ISOCraft.Android.Privacy;
using ISOCraft.Android.Utils;
using ISOCraft.Android.Src.Main;
using ISOCraft.Android.Src.Settings;
using Java.Lang;
using Java.Lang.Reflect;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static ISOCraft.Android.Src.Main.ISOCraftService;

namespace ISOCraft.Android.Main;

[Activity(Label = "@string/app_name", Icon = "@drawable/logo", MainLauncher = true, Theme = "@style/AppTheme",
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
public class ISOCraftActivity : AppCompatActivity
{
    // UI controls.
    readonly List<ISOFile> fileItemList = new List<ISOFile>();
    View StatusControlLayout;
    TextView StatusText;
    ProgressBar FileProgress;
    ProgressBar FilesProgress;
    TextView ISOVirtualPath;
    TextView ISOSize;
    LinearLayout AdViewLayout;
    ImageButton CancelButton;

    RecyclerView gridList;
    FileAdapter adapter;

    // Model classes.
    ISODisk disk;
    /// <summary>
    /// Replaced by NewISO and OnOpenISO, and each new instance gets its listeners from
    /// SetupObservers. Its IsStopped flag is the "no task running" check used by both menu
    /// handlers.
    /// </summary>
    ISOCreator creator;
    ServiceConnection connection;
    /// <summary>
    /// Directory whose children are listed. Navigation changes it, and imports and new folders are
    /// added to it.
    /// </summary>
    ISOFile CurrDir;
    /// <summary>
    /// True once a full size count has finished. Callers set it to false to make UpdateIsoSize
    /// count again.
    /// </summary>
    bool initSize;
    /// <summary>
    /// Saved by ExtractISO before the folder prompt, so OnActivityResult or ServiceBound can
    /// extract it after the user picks a folder.
    /// </summary>
    ISOFile fileToExtract;
    AndroidFile extractDir;
    /// <summary>
    /// Set by the overwrite dialog in PromptExportFilename and read by RenameFile once the export
    /// finishes.
    /// </summary>
    bool overwrite;
    /// <summary>
    /// The values double as menu item ids: each is cast to int when added and cast back from ItemId
    /// when selected, so reordering them changes the ids.
    /// </summary>
    enum Action
    { NEW_ISO, OPEN_ISO, CLOSE_ISO, EXTRACT_ISO, REFRESH, ADD_FILES, SAVE_ISO, NEW_FOLDER,
      REMOVE_ALL, TOGGLE_VIEW, SETTINGS, LICENSE, OPEN_SOURCE_LICENSE, PRIVACY_POLICY,
      HELP, EXIT, REMOVE, RENAME, EXTRACT };
    enum ViewMode { List, Grid };
    ViewMode viewMode = ViewMode.List;
    /// <summary>
    /// Lets SetupAds build the AdView only once, since both OnCreate and the privacy-policy accept
    /// handler call it.
    /// </summary>
    bool adsSetup;
    /// <summary>
    /// Import targets saved across the service bind, then read by ServiceBound for the ImportFolder
    /// and ImportFiles actions.
    /// </summary>
    DocumentFile importDir;
    AndroidFile[] filesToImport;

    /// <summary>
    /// Source for the size count now running. UpdateIsoSize cancels it before it starts a new
    /// count.
    /// </summary>
    CancellationTokenSource tokenSource;

    ISOExtractor extractor;

    /// <summary>
    /// SetupModels has to run first because connection is used later. SetupControls has to run
    /// before NewISO because NewISO's Refresh writes to the views and the adapter.
    /// </summary>
    protected override void OnCreate(Bundle bundle)
    {
        base.OnCreate(bundle);

        SetContentView(Resource.Layout.Main);
        SetupModels();
        SetupToolbar();
        SetupControls();

        // When ShowLicense(false) returns true, SetupAds is not called here. It runs later from
        // the privacy-policy accept handler that the license accept handler opens.
        if (!ShowLicense(false))
            SetupAds();
        
        NewISO();
    }

    /// <summary>
    /// Uses Java reflection to call the hidden setOptionalIconsVisible method of the AndroidX
    /// MenuBuilder, so icons also show for overflow items. Any Java exception, such as a missing
    /// class or a menu of another type, is printed and the menu stays as it was.
    /// </summary>
    public static void alwaysShowMenuItemIcons(IMenu menu, bool enable)
    {
        try
        {
            Class cl = Class.ForName("androidx.appcompat.view.menu.MenuBuilder");
            Method m = cl.GetDeclaredMethod("setOptionalIconsVisible", new Class[] { global::Java.Lang.Boolean.Type });
            m.Accessible = true;
            m.Invoke((global::Java.Lang.Object)menu, enable);
        }
        catch (global::Java.Lang.Exception e)
        {
            e.PrintStackTrace();
        }
    }

    public override bool OnPrepareOptionsMenu(IMenu menu)
    {
        // This method rebuilds the menu each time it is prepared, and clearing first stops entries
        // from being added twice.
        menu.Clear();

        alwaysShowMenuItemIcons(menu, true);

        menu.Add(0, (int)Action.NEW_ISO, 0, GetString(Resource.String.action_new)).SetIcon(Resource.Drawable.ic_menu_new).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.OPEN_ISO, 0, GetString(Resource.String.action_open)).SetIcon(Resource.Drawable.ic_menu_open).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.CLOSE_ISO, 0, GetString(Resource.String.action_close)).SetIcon(Resource.Drawable.ic_menu_close).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.EXTRACT_ISO, 0, GetString(Resource.String.action_extract_iso)).SetIcon(Resource.Drawable.ic_menu_extract).SetShowAsAction(ShowAsAction.Never);

        menu.Add(0, (int)Action.SAVE_ISO, 0, GetString(Resource.String.action_save)).SetIcon(Resource.Drawable.ic_menu_save).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.REFRESH, 0, GetString(Resource.String.action_refresh)).SetIcon(Resource.Drawable.ic_menu_refresh).SetShowAsAction(ShowAsAction.Never);

        menu.Add(0, (int)Action.ADD_FILES, 0, GetString(Resource.String.action_import)).SetIcon(Resource.Drawable.ic_add_to_queue_white_48dp).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.NEW_FOLDER, 0, GetString(Resource.String.action_new_folder)).SetIcon(Resource.Drawable.ic_create_new_folder_white_48dp).SetShowAsAction(ShowAsAction.Never);

        menu.Add(0, (int)Action.REMOVE_ALL, 0, GetString(Resource.String.action_remove_all)).SetIcon(Resource.Drawable.ic_menu_clear_playlist).SetShowAsAction(ShowAsAction.Never);
        menu.Add(0, (int)Action.SETTINGS, 0, GetString(Resource.String.menu_settings)).SetIcon(Resource.Drawable.ic_menu_selectall).SetShowAsAction(ShowAsAction.Never);

        // These five items set no ShowAsAction, so where they are placed is left to the menu.
        menu.Add(0, (int)Action.LICENSE, 0, GetString(Resource.String.action_license)).SetIcon(Resource.Drawable.ic_outline_star_24);
        menu.Add(0, (int)Action.OPEN_SOURCE_LICENSE, 0, GetString(Resource.String.action_open_source)).SetIcon(Resource.Drawable.ic_copyright_black_48dp);
        menu.Add(0, (int)Action.PRIVACY_POLICY, 0, GetString(Resource.String.action_privacy)).SetIcon(Resource.Drawable.ic_privacy_tip_24);
        menu.Add(0, (int)Action.HELP, 0, GetString(Resource.String.menu_help)).SetIcon(Resource.Drawable.ic_menu_upload);
        menu.Add(0, (int)Action.EXIT, 0, GetString(Resource.String.action_exit)).SetIcon(Resource.Drawable.ic_menu_exit);

        return base.OnPrepareOptionsMenu(menu);
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        Action action = (Action)item.ItemId;

        // While the creator is running, only the help, exit, privacy and license items go through.
        // Every other item shows the busy toast and is not handled.
        if (!creator.IsStopped && action != Action.HELP && action != Action.EXIT && action != Action.PRIVACY_POLICY && action != Action.LICENSE)
        {
            Toast.MakeText(this, GetString(Resource.String.busy_task_notification), ToastLength.Long).Show();
            return false;
        }

        switch (action)
        {
            case Action.NEW_ISO:
                NewISO();
                return true;

            case Action.OPEN_ISO:
                OpenISO();
                return true;

            case Action.CLOSE_ISO:
                CloseISO();
                return true;

            case Action.EXTRACT_ISO:
                // Menu extraction always targets the whole image, starting at its root directory.
                ExtractISO(disk.RootDir);
                return true;

            case Action.REFRESH:
                Refresh();
                return true;

            case Action.ADD_FILES:
                PromptImport();
                return true;

            case Action.SAVE_ISO:
                // Export ISO.
                PromptExport();
                return true;

            case Action.NEW_FOLDER:
                PromptNewFolder();
                return true;

            case Action.REMOVE_ALL:
                RemoveAll();
                return true;

            case Action.TOGGLE_VIEW:
                ToggleView();
                return true;

            case Action.SETTINGS:
                StartSettings();
                return true;

            case Action.LICENSE:
                ShowLicense(true);
                return true;

            case Action.OPEN_SOURCE_LICENSE:
                ShowOpenSourceLicense();
                return true;

            case Action.PRIVACY_POLICY:
                ShowPrivacyPolicy(true);
                return true;

            case Action.HELP:
                Help();
                return true;

            case Action.EXIT:
                Exit();
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// A null argument means the whole image. The file is saved in fileToExtract, and the actual
    /// extraction starts in OnActivityResult under RequestExtractISO once the user picks a
    /// destination folder.
    /// </summary>
    void ExtractISO(ISOFile file = null)
    {
        if (file == null)
            file = disk.RootDir;

        fileToExtract = file;
        AndroidFileChooser.PromptSAFOpenDocument(this, true, ISOSettings.getInstance().GetExportLastDir(), AndroidFileChooser.RequestExtractISO, true, "*/*");
    }

    /// <summary>
    /// Builds a new extractor for each run and attaches handlers only to that instance. On
    /// EXTRACT_FINISHED it hides the status bar, unbinds the service, and uses IsStopped to choose
    /// between the finished toast and the cancelled toast.
    /// </summary>
    void OnExtractISO(IFile dir, ISOFile file = null)
    {
        extractor = new ISOExtractor(disk);

        extractor.OnStatusChangeListener += (object sender, ISOExtractor.ExtractorStatus e) =>
        {
            switch (e)
            {
                case ISOExtractor.ExtractorStatus.EXTRACT_STARTED:
                    ShowTaskRunning(true);
                    break;
                case ISOExtractor.ExtractorStatus.EXTRACT_FINISHED:
                    ShowTaskRunning(false);
                    Unbind();

                    if (!extractor.IsStopped)
                    {
                        RunOnUiThread(new Runnable(() => {
                            Toast.MakeText(this, GetString(Resource.String.export_finish_notification), ToastLength.Short).Show();
                        }));
                    }
                    else
                    {
                        RunOnUiThread(new Runnable(() => {
                            Toast.MakeText(this, GetString(Resource.String.task_canceled_notification), ToastLength.Short).Show();
                        }));
                    }
                    break;
            }
        };

        extractor.OnExtractFileProgressChangeListener += (object s, ISOCreator.EventFileProgressArgs e) =>
        {
            // The file bar follows the bytes of the current file, and the files bar follows
            // FilesExtracted out of FilesToExtract.
            UpdateProgress($"Extracting: {e.ISOFile.GetFormattedName()}", e.Position, e.Length, extractor.FilesExtracted, extractor.FilesToExtract);
        };


        // The service returns false when it refuses the job, and the user then gets the busy
        // toast.
        bool done = connection.Service.ExtractImage(extractor, dir, file);
        if (!done)
            notifyOperationRunning();
    }

    void OpenISO()
    {
        // Single-document SAF prompt limited to the ISO 9660 MIME type, starting at the last
        // export folder. The result arrives as RequestOpenISO.
        AndroidFileChooser.PromptSAFOpenDocument(this, false, ISOSettings.getInstance().GetExportLastDir(), AndroidFileChooser.RequestOpenISO, true, "application/x-iso9660-image");
    }

    /// <summary>
    /// Closes any open disk, then starts an empty image with a fresh creator and listeners. The
    /// adapter cache is cleared so that no entries from the previous image are reused.
    /// </summary>
    void NewISO()
    {
        if (disk != null)
            disk.Close();

        disk = new ISODisk();
        CurrDir = disk.RootDir;

        creator = new ISOCreator(disk);

        SetupObservers();
        FileAdapter.ClearCache();
        Refresh();
    }

    void Refresh()
    {
        // Clearing initSize makes UpdateIsoSize recount instead of returning at once.
        initSize = false;
        UpdateIsoSize();
        DisplayFiles(CurrDir.Children);
    }

    /// <summary>
    /// Runs on a thread-pool thread. CloseISO first swaps in an empty image, so if ISODisk.Open
    /// throws, the empty image stays loaded and a toast reports the error on the UI thread.
    /// </summary>
    void OnOpenISO(IFile file)
    {
        ThreadPool.QueueUserWorkItem(state =>
        {
            try
            {
                // Open ISO image.
                CloseISO();
                // The Joliet setting is read at open time, so changing it later affects only
                // images opened after that.
                disk = ISODisk.Open(file, ISOSettings.getInstance().GetUseJoliet());
                CurrDir = disk.RootDir;

                creator = new ISOCreator(disk);

                SetupObservers();
                FileAdapter.ClearCache();
                initSize = false;
                DisplayFiles(CurrDir.Children);
                UpdateIsoSize();
            }
            catch (System.Exception e)
            {
                e.PrintStackTrace();
                RunOnUiThread(new Runnable(() => {
                    Toast.MakeText(this, GetString(Resource.String.iso_inaccessible_error), ToastLength.Short).Show();
                }));
            }
        });
    }

    /// <summary>
    /// Closing is the same as starting a new empty image.
    /// </summary>
    void CloseISO()
    {
        NewISO();
    }

    // Context menu.
    public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
    {
        // The adapter's current position selects the entry from fileItemList, and its formatted
        // name becomes the menu header.
        int position = adapter.GetPosition();
        ISOFile file = fileItemList[position];


        menu.SetHeaderTitle(file.GetFormattedName());
        menu.Add(0, (int)Action.RENAME, 0, GetString(Resource.String.action_rename));
        menu.Add(0, (int)Action.REMOVE, 0, GetString(Resource.String.action_remove));
        menu.Add(0, (int)Action.EXTRACT, 0, GetString(Resource.String.action_extract));
    }

    public override bool OnContextItemSelected(IMenuItem item)
    {
        // Same busy check as the options menu, but with no exceptions. Rename, remove and extract
        // are all refused while the creator is running.
        if (!creator.IsStopped)
        {
            Toast.MakeText(this, GetString(Resource.String.busy_task_notification), ToastLength.Long).Show();
            return false;
        }

        Action action = (Action)item.ItemId;
        int position = adapter.GetPosition();
        ISOFile file = fileItemList[position];

        switch (action)
        {
            case Action.RENAME:
                PromptRename(file);
                break;
            case Action.REMOVE:
                Remove(file);
                break;
            case Action.EXTRACT:
                ExtractISO(file);
                break;
        }

        // Returns true for every item id, including ids not matched by the switch.
        return true;
    }

    /// <summary>
    /// Removing each handler before adding it means a second call does not attach the same handler
    /// twice.
    /// </summary>
    void SetupModels()
    {
        connection = new ServiceConnection();

        // Bind service.
        connection.OnServiceBound -= ServiceBound;
        connection.OnServiceBound += ServiceBound;

        connection.OnServiceClosed -= ServiceClosed;
        connection.OnServiceClosed += ServiceClosed;
    }

    void SetupObservers()
    {
        // IMPORT_FINISHED refreshes the size, the listing and the adapter, then unbinds.
        // STAGING_FINISHED only hides the status bar and unbinds. On EXPORT_FINISHED that was not
        // cancelled, disk.dat is renamed to the chosen name and the written file is reopened.
        creator.OnStatusChangeListener += (object sender, ISOCreator.ISOStatus e) =>
        {
            switch (e)
            {
                case ISOCreator.ISOStatus.IMPORT_STARTED:
                    // Reset progress bars.
                    ShowTaskRunning(true);
                    break;
                case ISOCreator.ISOStatus.IMPORT_FINISHED:
                    // Update UI.
                    initSize = false;
                    UpdateIsoSize();
                    DisplayFiles(CurrDir.Children);
                    UpdateDisplay();
                    ShowTaskRunning(false);
                    Unbind();
                    break;
                case ISOCreator.ISOStatus.STAGING_STARTED:
                    // Show activity indicator.
                    ShowTaskRunning(true);
                    break;
                case ISOCreator.ISOStatus.STAGING_FINISHED:
                    // Update UI.
                    ShowTaskRunning(false);
                    Unbind();
                    break;
                case ISOCreator.ISOStatus.EXPORT_STARTED:
                    // Prepare export.
                    ShowTaskRunning(true);
                    break;
                case ISOCreator.ISOStatus.EXPORT_FINISHED:
                    // Update UI.
                    ShowTaskRunning(false);

                    if (!creator.IsStopped)
                    {
                        RunOnUiThread(new Runnable(() => {
                            Toast.MakeText(this, GetString(Resource.String.export_finish_notification), ToastLength.Short).Show();
                        }));
                        RenameFile();
                        OnOpenISO(creator.OutputFile);
                    }
                    else
                    {
                        RunOnUiThread(new Runnable(() => {
                            Toast.MakeText(this, GetString(Resource.String.task_canceled_notification), ToastLength.Short).Show();
                        }));
                    }
                    Unbind();
                    break;
            }
        };

        // Import file progress.
        creator.OnImportFileProgressChangeListener += (object sender, ISOCreator.EventFileProgressArgs e) =>
        {
            UpdateProgress($"Importing: {e.ISOFile.GetFormattedName()}",
                e.Position, e.Length, creator.FilesImported, creator.FilesToImport);
        };

        // Staging file progress.
        creator.OnStagingFileProgressChangeListener += (object sender, ISOCreator.EventFileProgressArgs e) =>
        {
            // Staging and export share one files bar out of 2 × TotalFiles. For 10 files, staging
            // all of them shows 10/20 = 50%, and 5 exported files after that show 15/20 = 75%.
            UpdateProgress($"Staging: {e.ISOFile.GetFormattedName()}",
                e.Position, e.Length, creator.FilesStaged, 2 * disk.TotalFiles);
        };

        // Export file progress.
        creator.OnExportFileProgressChangeListener += (object sender, ISOCreator.EventFileProgressArgs e) =>
        {
            UpdateProgress($"Exporting: {e.ISOFile.GetFormattedName()}",
                e.Position, e.Length, creator.FilesStaged + creator.FilesExported, 2 * disk.TotalFiles);
        };
    }

    /// <summary>
    /// The creator writes to "disk.dat" in the output folder, which is then renamed to the chosen
    /// filename. When the user chose to overwrite, the open disk is closed and the file under the
    /// chosen filename is deleted before the rename.
    /// </summary>
    void RenameFile()
    {
        //If an ISO is overwriting an existing file, delete that file and transplant the disk.dat.
        if (overwrite)
        {
            // Looked up while the disk is still open; the disk is closed only after this.
            IFile existingFile = creator.OutputDir.GetChild(disk.Filename);

            //disk may be reading that file & it cannot be deleted while open.
            disk.Close();

            existingFile.Delete();
        }

        creator.OutputFile.RenameTo(disk.Filename);
    }

    /// <summary>
    /// Clearing Bound makes the next job bind again, so that job goes through ServiceBound with its
    /// own PendingAction.
    /// </summary>
    void Unbind()
    {
        UnbindService(connection);
        connection.Bound = false;
    }

    // Update file and files progress bars.
    void UpdateProgress(string filename, long position, long length,
        int filesProcessed, int totalFiles)
    {
        // Percent of the current file, truncated. For example, position 512 of length 2048 gives
        // 25.
        int fileProgress = (int)((float)position / length * 100d);
        int filesProgress = -1;

        // The files bar moves only when a file completes. Three of eight files gives 3/8 × 100 =
        // 37.5, truncated to 37. The value -1 tells the UI code to leave that bar alone.
        if (position == length)
            filesProgress = (int)((float)filesProcessed / totalFiles * 100d);

        RunOnUiThread(new Runnable(() => {
            StatusText.Text = filename;
            FileProgress.Progress = fileProgress;
            if (filesProgress >= 0)
                FilesProgress.Progress = filesProgress;
        }));
    }

    // License.
    bool ShowLicense(bool forceShow)
    {
        // Shows the license header and the license text. Accept records the first launch and, on
        // the startup path only (forceShow false), opens the privacy policy next. Exit finishes
        // the activity.
        return AppLicense.ShowLicense(this, AppLicense.GetLicenseHeader(this) + AppLicense.GetLicenseText(this, Resource.Raw.license),
            forceShow, GetString(Resource.String.accept_prompt), (object sender, DialogClickEventArgs args) =>
            {
                AppLicense.SetFirstLaunch(this);

                if (!forceShow)
                    ShowPrivacyPolicy(false);
            }, GetString(Resource.String.exit_prompt), (object sender, DialogClickEventArgs args) =>
            {
                Finish();
            });
    }

    bool ShowOpenSourceLicense()
    {
        // Read-only dialog with a single close button, always shown.
        return AppLicense.ShowLicense(this, AppLicense.GetLicenseText(this, Resource.Raw.reference_license),
            true, GetString(Resource.String.close_prompt));
    }

    // Privacy policy.
    void ShowPrivacyPolicy(bool forceShow)
    {
        // On the startup path, accepting sets up ads and then shows the help dialog. Exit finishes
        // the activity.
        AppPrivacy.ShowPrivacyPolicy(this, forceShow, GetString(Resource.String.accept_prompt),
            (object sender, DialogClickEventArgs args) =>
            {
                AppPrivacy.SetFirstLaunch(this);

                if (!forceShow)
                {
                    SetupAds();
                    Help();
                }
            }, GetString(Resource.String.exit_prompt), (object sender, DialogClickEventArgs args) =>
            {
                Finish();
            });
    }

    void SetupAds()
    {
        // Any call where ads are disabled or already set up takes the else branch and sets the ad
        // layout to Gone.
        if (Config.EnableAds && !adsSetup)
        {
            adsSetup = true;
            MobileAds.Initialize(this);

            // Ad.
            AdView adView = new AdView(this)
            {
                AdSize = AdSize.Banner,
            };
            // Config.EnableAdsTest selects the test unit id instead of the production one.
            if (Config.EnableAdsTest)
                adView.AdUnitId = Config.AdUnitIdTest;
            else
                adView.AdUnitId = Config.AdUnitId;

            AdViewLayout.AddView(adView);

            AdViewLayout.Visibility = ViewStates.Visible;

            var adRequest = new AdRequest.Builder().Build();
            adView.LoadAd(adRequest);
        }
        else
            AdViewLayout.Visibility = ViewStates.Gone;
    }

    // Toolbar.
    void SetupToolbar()
    {
        SupportActionBar.SetLogo(Resource.Drawable.toolbar_icon_landscape);
        SupportActionBar.SetDisplayUseLogoEnabled(true);
        SupportActionBar.SetDisplayShowHomeEnabled(true);
        // Fixes app title showing on action bar.
        SupportActionBar.Title = GetString(Resource.String.app_name);
    }

    // Controls.
    // Show/Hide the file transfer progress/control bars.
    public void ShowTaskRunning(bool value)
    {
        // Both bars are reset to zero whether the panel is being shown or hidden, and the status
        // text is cleared only when hiding.
        RunOnUiThread(new Runnable(() => {
            FileProgress.Progress = 0;
            FilesProgress.Progress = 0;

            // Info.
            StatusControlLayout.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
            if (!value)
                StatusText.Text = "";
        }));
    }

    /// <summary>
    /// A null entry is ignored. Otherwise it is deleted from the current directory, dropped from
    /// the displayed list, and the size is recounted.
    /// </summary>
    void Remove(ISOFile ifile)
    {
        if (ifile == null)
            return;

        CurrDir.Delete(ifile);

        if (fileItemList.Contains(ifile))
            fileItemList.Remove(ifile);

        // Only the layout manager is rebuilt here; the adapter itself is not notified.
        UpdateListView();

        initSize = false;
        UpdateIsoSize();
    }

    void PromptRename(ISOFile ifile)
    {
        // Renames the entry in place and notifies the adapter, but does not sort the list again.
        ActivityCommon.PromptText(this, GetString(Resource.String.prompt_rename), ifile.GetFormattedName(),
            filename =>
        {
            ifile.Rename(filename);
            UpdateDisplay();
        });
    }

    void PromptNewFolder()
    {
        // Prompts for a folder name with "New Folder" as the default. The new directory is added
        // to the current directory and the listing is sorted again.
        ActivityCommon.PromptText(this, GetString(Resource.String.prompt_new_folder), "New Folder",
            filename =>
        {
            ISOFile dir = new ISOFile(null, filename, true);
            CurrDir.Add(dir);

            DisplayFiles(CurrDir.Children);
        });
    }

    void UpdateDisplay()
    {
        // Notifies the adapter on the UI thread so that handlers running on other threads can call
        // it.
        RunOnUiThread(new Runnable(() => {
            adapter.NotifyDataSetChanged();
        }));
    }

    void PromptExport()
    {
        // Check if there are zero files.
        if (fileItemList.Count == 0)
        {
            Toast.MakeText(this, GetString(Resource.String.missing_files_notification), ToastLength.Long).Show();
            return;
        }

        Toast.MakeText(this, GetString(Resource.String.prompt_saf_dir), ToastLength.Long).Show();

        // Get output directory and filename.
        AndroidFileChooser.PromptSAFOpenDocument(this, true, ISOSettings.getInstance().GetExportLastDir(), AndroidFileChooser.RequestExportFolder, false, "*/*");
    }

    /// <summary>
    /// Second step of export, after the output folder has been saved to settings. It names the
    /// image, sets the volume label, and asks before replacing an existing file.
    /// </summary>
    void PromptExportFilename()
    {
        // Prompt for ISO name.
        ActivityCommon.PromptText(this, GetString(Resource.String.prompt_filename), disk.Filename,
            filename =>
            {
                // For example, the entry "backup" becomes "backup.iso". An unset volume label is
                // taken from the entry as typed, without ".iso".
                disk.Filename = filename;

                // Add iso extension.
                if (!disk.Filename.EndsWith(".iso"))
                    disk.Filename += ".iso";

                // Update volume label/root name.
                if (disk.VolumeLabel == null)
                    disk.VolumeLabel = filename;

                // Volume label has 12 character max.
                if (disk.VolumeLabel.Length > 12)
                    disk.VolumeLabel = disk.VolumeLabel.Substring(0, 12);


                // Transplant ISO onto output dir's disk.dat to be copied over to the output dir.
                // Get path from preferences in case of activity restart during export.
                creator.Filename = "disk.dat";
                // Reads back the tree URI that OnActivityResult stored just before this prompt.
                global::Android.Net.Uri uri = global::Android.Net.Uri.Parse(ISOSettings.getInstance().GetExportLastDir());
                DocumentFile dir = DocumentFile.FromTreeUri(this, uri);
                creator.OutputDir = new AndroidFile(dir);

                // Check if overwriting another ISO.
                IFile output = creator.OutputDir.GetChild(disk.Filename);
                overwrite = false;
                if (output != null && output.Exists())
                {
                    // The rename button keeps overwrite false, and the yes button sets it true.
                    // Both buttons go on to TryExportImage.
                    ActivityCommon.PromptDialog(this, GetString(Resource.String.action_save),
                        GetString(Resource.String.prompt_overwrite), GetString(Resource.String.action_rename),
                        (object s, DialogClickEventArgs e) =>
                        {
                            overwrite = false;
                            TryExportImage();
                        }, GetString(Resource.String.action_yes),
                        (object s, DialogClickEventArgs e) =>
                        {
                            overwrite = true;
                            TryExportImage();
                        });
                }
                else
                    TryExportImage();
            });
    }

    /// <summary>
    /// Removes the children of the current directory only, then lists it again and recounts the
    /// size.
    /// </summary>
    void RemoveAll()
    {
        foreach (ISOFile file in CurrDir.Children)
            CurrDir.Delete(file);

        DisplayFiles(CurrDir.Children);

        initSize = false;
        UpdateIsoSize();
    }

    // Exit.
    void Exit()
    {
        // Running creator and extractor jobs are asked to stop before the activity finishes.
        if (creator != null)
            creator.Stop();
        if (extractor != null)
            extractor.Stop();

        Finish();
    }

    // Help.
    void Help()
    {
        ActivityCommon.PromptDialog(this, GetString(Resource.String.app_name), GetString(Resource.String.help_message),
            GetString(Resource.String.close_prompt));
    }

    // Settings.
    void StartSettings()
    {
        StartActivity(new Intent(this, typeof(SettingsActivity)));
    }

    // Import.
    void PromptImport()
    {
        // The chosen files or folder come back in OnActivityResult under the import request codes.
        ActivityCommon.PromptImport(this);
    }

    // Activity.
    protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
    {
            // resultCode is never checked. A null data intent, as from a dismissed picker, ends
            // handling for each request code.
            if (requestCode == AndroidFileChooser.RequestOpenISO)
            {
                if (data == null)
                    return;

                try
                {
                    AndroidFile[] files = AndroidFileChooser.GetFilesFromIntent(this, data, false);
                    // Only the first picked document is opened.
                    OnOpenISO(files[0]);
                }
                catch (System.Exception e)
                {
                    e.PrintStackTrace();
                    Toast.MakeText(this, GetString(Resource.String.iso_inaccessible_error), ToastLength.Short).Show();
                }
            }
            else if (requestCode == AndroidFileChooser.RequestExtractISO)
            {
                if (data == null)
                    return;

                try
                {
                    AndroidFile[] files = AndroidFileChooser.GetFilesFromIntent(this, data, true);
                    // Saved in a field so ServiceBound can start the extraction after an
                    // asynchronous bind.
                    extractDir = files[0];

                    if (connection.Bound)
                        OnExtractISO(extractDir, fileToExtract);
                    else
                    {
                        Intent bindIntent = new Intent(this, typeof(ISOCraftService));
                        // The pending action is set before BindService so OnServiceConnected can
                        // pass it to ServiceBound.
                        connection.Action = ServiceConnection.PendingAction.ExtractImage;
                        BindService(bindIntent, connection, Bind.AutoCreate);
                    }
                }
                catch (System.Exception e)
                {
                    e.PrintStackTrace();
                    Toast.MakeText(this, GetString(Resource.String.iso_export_access_error), ToastLength.Short).Show();
                }
            }
            else if (requestCode == AndroidFileChooser.RequestImportFiles)
            {
                if (data == null)
                    return;

                // Starts empty so that a failed read of the intent leaves no list from an earlier
                // import.
                filesToImport = new AndroidFile[0];
                try
                {
                    filesToImport = AndroidFileChooser.GetFilesFromIntent(this, data, false);

                    if (connection.Bound)
                        importFiles(creator, filesToImport);
                    else
                    {
                        Intent bindIntent = new Intent(this, typeof(ISOCraftService));
                        connection.Action = ServiceConnection.PendingAction.ImportFiles;
                        BindService(bindIntent, connection, Bind.AutoCreate);
                    }

                    // Remembers the first imported document's URI as the starting place for the
                    // next import prompt.
                    if (filesToImport.Length > 0)
                        ISOSettings.getInstance().SetImportLastFile(filesToImport[0].documentFile.Uri.ToString());
                }
                catch (System.Exception e)
                {
                    e.PrintStackTrace();
                    Toast.MakeText(this, GetString(Resource.String.files_inaccessible_error), ToastLength.Long).Show();
                }
            }
            else if (requestCode == AndroidFileChooser.RequestExportFolder)
            {
                if (data != null)
                {
                    // The folder is saved to settings first, because PromptExportFilename reads
                    // the output folder back from there.
                    DocumentFile outputDir = ActivityCommon.GetOutputDir(this, data);

                    if (outputDir != null)
                        ISOSettings.getInstance().SetExportLastDir(outputDir.Uri.ToString());

                    if (outputDir != null)
                        PromptExportFilename();
                }
            }
            else if (requestCode == AndroidFileChooser.RequestImportFolder)
            {
                if (data != null)
                {
                    // The picked folder's URI is stored through the same last-import setting used
                    // for files.
                    importDir = ActivityCommon.GetOutputDir(this, data);
                    if (importDir != null)
                        ISOSettings.getInstance().SetImportLastFile(importDir.Uri.ToString());

                    // As for export, there is nothing to do without a folder.
                    if (importDir == null)
                        return;

                    if (connection.Bound)
                        importFiles(creator, new AndroidFile[] { new AndroidFile(importDir) });
                    else
                    {
                        Intent bindIntent = new Intent(this, typeof(ISOCraftService));
                        connection.Action = ServiceConnection.PendingAction.ImportFolder;
                        BindService(bindIntent, connection, Bind.AutoCreate);
                    }
                }
            }
    }

    void ExportImage()
    {
        // Starts the export on the bound service, which returns false when it refuses the job.
        bool done = connection.Service.ExportImage(creator);
        if (!done)
            notifyOperationRunning();
    }

    /// <summary>
    /// Exports at once if the service is bound. Otherwise it binds with the ExportImage action, and
    /// ServiceBound calls ExportImage.
    /// </summary>
    void TryExportImage()
    {
        if (connection.Bound)
            ExportImage();
        else
        {
            Intent bindIntent = new Intent(this, typeof(ISOCraftService));
            connection.Action = ServiceConnection.PendingAction.ExportImage;
            BindService(bindIntent, connection, Bind.AutoCreate);
        }
    }

    void importFiles(ISOCreator creator, AndroidFile[] files)
    {
        // Imported entries go into the directory being viewed, not always the root.
        bool done = connection.Service.ImportFiles(creator, files, CurrDir);
        if (!done)
            notifyOperationRunning();
    }

    void notifyOperationRunning()
    {
        // Toasts on the UI thread because callers may run off it.
        RunOnUiThread(new Runnable(() => {
            Toast.MakeText(this, GetString(Resource.String.busy_task_notification), ToastLength.Long).Show();
        }));
    }

    /// <summary>
    /// Replays the action stored before BindService, using the fields saved for it. It does nothing
    /// if the connection reports itself unbound.
    /// </summary>
    void ServiceBound(object sender, ServiceConnection.PendingAction action)
    {
        if (!connection.Bound)
            return;

        switch (action)
        {
            case ServiceConnection.PendingAction.ExportImage:
                ExportImage();
                break;
            case ServiceConnection.PendingAction.ImportFolder:
                importFiles(creator, new AndroidFile[] { new AndroidFile(importDir) });
                break;
            case ServiceConnection.PendingAction.ImportFiles:
                importFiles(creator, filesToImport);
                break;
            case ServiceConnection.PendingAction.ExtractImage:
                OnExtractISO(extractDir, fileToExtract);
                break;

        }
    }

    /// <summary>
    /// Nothing is done on disconnect here; ServiceConnection has already cleared Bound.
    /// </summary>
    void ServiceClosed(object sender, EventArgs e)
    {

    }

    // UI.
    void SetupControls()
    {
        // File/file progress bars.
        FileProgress = FindViewById<ProgressBar>(Resource.Id.file_progress);
        FilesProgress = FindViewById<ProgressBar>(Resource.Id.files_progress);

        // Info.
        StatusText = FindViewById<TextView>(Resource.Id.status_text);

        // Cancel button.
        CancelButton = FindViewById<ImageButton>(Resource.Id.cancel_button);
        // The cancel button stops the creator and, if one exists, the extractor.
        CancelButton.Click += CancelJobs;

        // Status and controls view.
        StatusControlLayout = FindViewById(Resource.Id.task_progress_layout);
        // Hidden until ShowTaskRunning(true) is called when a task starts.
        StatusControlLayout.Visibility = ViewStates.Gone;

        // ISO Virtual Path.
        ISOVirtualPath = FindViewById<TextView>(Resource.Id.path_text);

        // ISO Image Size.
        ISOSize = FindViewById<TextView>(Resource.Id.iso_size_value);

        // Ad view layout.
        AdViewLayout = FindViewById<LinearLayout>(Resource.Id.adViewLayout);

        // Long-pressing an item in this list opens the context menu built in OnCreateContextMenu.
        gridList = FindViewById<RecyclerView>(Resource.Id.gridList);

        // Context menu.
        RegisterForContextMenu(gridList);

        // Must run after gridList is found, since SetupAdapter attaches the adapter to it.
        SetupAdapter();
    }
    void SetupAdapter()
    {
        // The adapter gets fileItemList and a selection callback. The callback returns true when a
        // directory was opened and false for a file.
        adapter = new FileAdapter(this, fileItemList, delegate (int pos)
        {
            return Selected(pos);
        });

        gridList.SetAdapter(adapter);

        UpdateListView();
    }

    public void UpdateListView()
    {
        // List mode uses one column and grid mode four. A new GridLayoutManager is made on each
        // call.
        int numColumns = 1;
        if (viewMode == ViewMode.List)
        {
            adapter.SetItemLayout(Resource.Layout.ListItem);
        }
        else if (viewMode == ViewMode.Grid)
        {
            numColumns = 4;
            adapter.SetItemLayout(Resource.Layout.GridItem);
        }

        GridLayoutManager manager = new GridLayoutManager(this, numColumns, GridLayoutManager.Vertical, false);
        gridList.SetLayoutManager(manager);
    }

    void CancelJobs(object sender, EventArgs e)
    {
        // Stops the creator; the extractor may still be null if no extraction has run.
        creator.Stop();
        if (extractor != null)
            extractor.Stop();
    }

    void ToggleView()
    {
        if (viewMode == ViewMode.List)
            viewMode = ViewMode.Grid;
        else
            viewMode = ViewMode.List;

        UpdateListView();
    }

    /// <summary>
    /// Runs on the UI thread: the adapter is notified after clearing, then the list is refilled,
    /// sorted, notified again, and the path text is updated. Until the adapter exists, the list is
    /// only cleared.
    /// </summary>
    void DisplayFiles(List<ISOFile> files)
    {
        RunOnUiThread(new Runnable(() =>
        {
            fileItemList.Clear();

            if (adapter != null)
            {
                adapter.NotifyDataSetChanged();

                foreach (ISOFile file in files)
                {
                    fileItemList.Add(file);
                }

                SortItemList();
                adapter.NotifyDataSetChanged();
                UpdateVirtualPath();
            }
        }));
    }

    void UpdateIsoTotalSize()
    {
        long totalSize = disk.GetISOTotalSize();
        RunOnUiThread(() =>
        {
            if (totalSize > 0)
                ISOSize.Text = ByteUtils.GetBytes(totalSize, 2);
            else
                ISOSize.Text = "";
        });
    }

    /// <summary>
    /// Returns at once after a finished count until initSize is reset. Otherwise it cancels any
    /// count in progress and starts a new one on a task that owns its own token source.
    /// </summary>
    void UpdateIsoSize()
    {
        if (initSize)
            return;

        //Check if last size update is still in progress.
        if (tokenSource != null)
        {
            //If still in progress cancel it before starting an updated update.
            tokenSource.Cancel();
        }

        //Create a new cancellation token unique to this instance of size updates.
        CancellationTokenSource source = new System.Threading.CancellationTokenSource();
        tokenSource = source;
        CancellationToken ct = source.Token;

        //Create a task to start count for this instance.
        Task.Run(() =>
        {
            try
            {
                long previousSize = 0;
                long size = disk.GetISOSize(disk.RootDir, ct, (long totalSize) => 
                {
                    // Updates the display only when the whole number of MiB changes. From
                    // 5,000,000 bytes (4 MiB) to 5,300,000 (5 MiB) it updates, and then 5,400,000
                    // (still 5 MiB) is skipped.
                    if (totalSize / 1024 / 1024 != previousSize / 1024 / 1024)
                        updateSize(totalSize);

                    previousSize = totalSize;
                });
                // GetISOSize gives 0 for a cancelled count, which must not replace the newer one.
                ct.ThrowIfCancellationRequested();
                // This marks the count as complete so later UpdateIsoSize calls return at once
                // until initSize is reset to false. A newer count keeps its own token source.
                Interlocked.CompareExchange(ref tokenSource, null, source);
                initSize = true;
                updateSize(size);
            }
            catch (System.OperationCanceledException)
            {
            }
        }, ct);
    }

    /// <summary>
    /// A size of zero or less shows an empty label. Positive sizes are formatted by ByteUtils with
    /// two decimals.
    /// </summary>
    public void updateSize(long totalSize)
    {
        RunOnUiThread(() =>
        {

            if (totalSize > 0)
                ISOSize.Text = ByteUtils.GetBytes(totalSize, 2);
            else
                ISOSize.Text = "";
        });
    }

    /// <summary>
    /// Opening a directory replaces the listing and returns true. A plain file returns false.
    /// </summary>
    protected bool Selected(int position)
    {
        ISOFile file = fileItemList[position];
        if (file.IsDirectory)
        {
            ShowDir(file);
            return true;
        }
        return false;
    }

    void ShowDir(ISOFile selectedFile)
    {
        // Changes the directory being viewed; later imports and new folders go into it.
        CurrDir = selectedFile;
        DisplayFiles(CurrDir.Children);
    }

    void UpdateVirtualPath()
    {
        StringBuilder path = new StringBuilder();
        // Walks Parent links until null, putting each name in front. With root name R and path
        // R→A→B, the text becomes "B", then "A" + separator + "B", then R + that with no separator
        // after the root, and finally "ROOT:" is put in front.
        for (ISOFile dir = CurrDir; dir != null; dir = dir.Parent)
        {
            if (!path.ToString().Equals("") && dir != disk.RootDir)
                path.Insert(0, ISODisk.DirectorySeparator);
            path.Insert(0, dir.GetFormattedName());
        }

        RunOnUiThread(new Runnable(() => {
            ISOVirtualPath.Text = "ROOT:" + path.ToString();
        }));
    }

    void SortItemList()
    {
        // Directories sort before files; within each group, entries sort by formatted name using
        // string.CompareTo, which is culture-sensitive.
        fileItemList.Sort(delegate (ISOFile c1, ISOFile c2)
        {
            if (c2.IsDirectory && !c1.IsDirectory)
                return 1;
            else if (c1.IsDirectory && !c2.IsDirectory)
                return -1;
            else
                return c1.GetFormattedName().CompareTo(c2.GetFormattedName());
        });
    }

    // Navigation.
    [Obsolete]
    public override void OnBackPressed()
    {
        // Back moves up one directory level. Only at the root does it ask whether to exit.
        if (CurrDir != disk.RootDir)
        {
            ShowDir(CurrDir.Parent);
            return;
        }

        ActivityCommon.PromptDialog(this, GetString(Resource.String.app_name), GetString(Resource.String.exit_message),
            GetString(Resource.String.close_prompt), (object sender, DialogClickEventArgs e) =>
            {
                Finish();
            }, GetString(Resource.String.cancel_prompt), null);
    }

    // Service binding.
    class ServiceConnection : global::Java.Lang.Object, IServiceConnection
    {
        /// <summary>
        /// Raised with the PendingAction that was set before binding, so the activity knows which
        /// job to start.
        /// </summary>
        public EventHandler<PendingAction> OnServiceBound;
        public EventHandler OnServiceClosed;

        public ISOCraftService Service { get; set; }
        [System.ComponentModel.DefaultValue(PendingAction.None)]
        public PendingAction Action { get; set; }
        [System.ComponentModel.DefaultValue(false)]
        public bool Bound { get; set; }

        /// <summary>
        /// Keeps the service from the binder, marks the connection bound, then raises
        /// OnServiceBound.
        /// </summary>
        void IServiceConnection.OnServiceConnected(ComponentName name, IBinder service)
        {
            var serviceBinder = (ISOCraftBinder)service;
            Service = serviceBinder.GetService();
            Bound = true;

            if (OnServiceBound != null)
                OnServiceBound(this, Action);
        }

        /// <summary>
        /// Clears Bound so the next job binds again, then raises OnServiceClosed with null event
        /// arguments.
        /// </summary>
        void IServiceConnection.OnServiceDisconnected(ComponentName name)
        {
            Bound = false;

            if (OnServiceClosed != null)
                OnServiceClosed(this, null);
        }

        /// <summary>
        /// Which job ServiceBound should start once the bind completes.
        /// </summary>
        public enum PendingAction
        {
            ImportFiles, ImportFolder, ExportImage, ExtractImage, None
        };
    }
}
