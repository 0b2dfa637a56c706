using Android.App;
using Android.Content;

namespace ISOCraft.Android.Src.Settings
{
    /// <summary>
    /// The app's settings and last used locations, kept in shared preferences.
    /// </summary>
    public class ISOSettings
    {
        /// <summary>
        /// Renaming the file or any key loses the values saved by earlier runs.
        /// </summary>
        private const string PREFERENCES = "settings";
        private const string EXPORT_LAST_DIR = "export_last_dir";
        private const string IMPORT_LAST_FILE = "import_last_file";
        private const string USE_JOLIET = "use_joliet";
        private const string SHOW_THUMBNAILS = "show_thumbnails";

        private static ISOSettings instance;

        public static ISOSettings getInstance()
        {
            if (instance == null)
            {
                instance = new ISOSettings();
            }
            return instance;
        }

        /// <summary>
        /// Uses the application context, so settings can be read and written without an activity.
        /// </summary>
        private ISharedPreferences Preferences => Application.Context.GetSharedPreferences(PREFERENCES, FileCreationMode.Private);

        /// <summary>
        /// The URI of the last folder saved to, or null.
        /// </summary>
        public string GetExportLastDir()
        {
            return Preferences.GetString(EXPORT_LAST_DIR, null);
        }

        public void SetExportLastDir(string uri)
        {
            // Passing null removes the key on Android, so the getter gives null again.
            Preferences.Edit().PutString(EXPORT_LAST_DIR, uri).Apply();
        }

        /// <summary>
        /// The URI of the last file or folder imported, or null.
        /// </summary>
        public string GetImportLastFile()
        {
            return Preferences.GetString(IMPORT_LAST_FILE, null);
        }

        public void SetImportLastFile(string uri)
        {
            Preferences.Edit().PutString(IMPORT_LAST_FILE, uri).Apply();
        }

        public bool GetUseJoliet()
        {
            // True until the user has turned it off.
            return Preferences.GetBoolean(USE_JOLIET, true);
        }

        public void SetUseJoliet(bool useJoliet)
        {
            Preferences.Edit().PutBoolean(USE_JOLIET, useJoliet).Apply();
        }

        public bool GetShowThumbnails()
        {
            // True until the user has turned it off.
            return Preferences.GetBoolean(SHOW_THUMBNAILS, true);
        }

        public void SetShowThumbnails(bool showThumbnails)
        {
            Preferences.Edit().PutBoolean(SHOW_THUMBNAILS, showThumbnails).Apply();
        }
    }
}
