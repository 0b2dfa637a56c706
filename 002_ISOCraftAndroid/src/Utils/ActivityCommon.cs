using System;
using Android.App;
using Android.Content;
using Android.Widget;
using AndroidX.DocumentFile.Provider;
using ISOCraft.Android.FS;
using ISOCraft.Android.Src.Settings;

namespace ISOCraft.Android.Utils
{
    /// <summary>
    /// Dialogs and pickers shared by the activities.
    /// </summary>
    public static class ActivityCommon
    {
        /// <summary>
        /// Back doesn't dismiss it: one of its buttons must be pressed. A button without a handler
        /// only closes it.
        /// </summary>
        public static void PromptDialog(Activity activity, string title, string message, string positive,
            EventHandler<DialogClickEventArgs> positiveHandler = null, string negative = null, EventHandler<DialogClickEventArgs> negativeHandler = null)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity)
                .SetTitle(title)
                .SetMessage(message)
                .SetCancelable(false)
                .SetPositiveButton(positive, positiveHandler);
            if (negative != null)
            {
                builder.SetNegativeButton(negative, negativeHandler);
            }
            builder.Show();
        }

        /// <summary>
        /// Asks for a line of text, starting from text; OK hands it to onText.
        /// </summary>
        public static void PromptText(Activity activity, string title, string text, Action<string> onText)
        {
            EditText input = new EditText(activity)
            {
                Text = text,
            };
            new AlertDialog.Builder(activity)
                .SetTitle(title)
                .SetView(input)
                .SetPositiveButton(activity.GetString(Resource.String.ok_prompt), (object sender, DialogClickEventArgs e) => onText(input.Text))
                .SetNegativeButton(activity.GetString(Resource.String.cancel_prompt), null)
                .Show();
        }

        /// <summary>
        /// Asks whether to import files or a folder, then opens that picker at the last import.
        /// </summary>
        public static void PromptImport(Activity activity)
        {
            string lastImport = ISOSettings.getInstance().GetImportLastFile();
            PromptDialog(activity, activity.GetString(Resource.String.action_import), null,
                activity.GetString(Resource.String.import_files_prompt), (object sender, DialogClickEventArgs e) =>
                {
                    AndroidFileChooser.PromptSAFOpenDocument(activity, false, lastImport, AndroidFileChooser.RequestImportFiles, true, "*/*");
                }, activity.GetString(Resource.String.import_folder_prompt), (object sender, DialogClickEventArgs e) =>
                {
                    AndroidFileChooser.PromptSAFOpenDocument(activity, true, lastImport, AndroidFileChooser.RequestImportFolder, false, "*/*");
                });
        }

        /// <summary>
        /// The folder picked as a tree, or null when the result holds none.
        /// </summary>
        public static DocumentFile GetOutputDir(Activity activity, Intent data)
        {
            return data.Data == null ? null : DocumentFile.FromTreeUri(activity, data.Data);
        }
    }
}
