using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Provider;
using AndroidX.DocumentFile.Provider;

namespace ISOCraft.Android.FS
{
    /// <summary>
    /// Opens the system's document pickers and reads what they return to OnActivityResult.
    /// </summary>
    public static class AndroidFileChooser
    {
        public const int RequestOpenISO = 1;
        public const int RequestExtractISO = 2;
        public const int RequestImportFiles = 3;
        public const int RequestExportFolder = 4;
        public const int RequestImportFolder = 5;

        /// <summary>
        /// A folder is picked as a tree; documents of the MIME type, several when allowed, otherwise.
        /// initialUri may be null.
        /// </summary>
        public static void PromptSAFOpenDocument(Activity activity, bool folder, string initialUri, int requestCode, bool allowMultiple, string mimeType)
        {
            Intent intent = new Intent(folder ? Intent.ActionOpenDocumentTree : Intent.ActionOpenDocument);
            if (!folder)
            {
                intent.AddCategory(Intent.CategoryOpenable);
                intent.SetType(mimeType);
                intent.PutExtra(Intent.ExtraAllowMultiple, allowMultiple);
            }
            if (initialUri != null)
            {
                intent.PutExtra(DocumentsContract.ExtraInitialUri, global::Android.Net.Uri.Parse(initialUri));
            }
            activity.StartActivityForResult(intent, requestCode);
        }

        /// <summary>
        /// Several picked documents come as ClipData, one as Data.
        /// </summary>
        public static AndroidFile[] GetFilesFromIntent(Activity activity, Intent data, bool folder)
        {
            List<global::Android.Net.Uri> uris = new List<global::Android.Net.Uri>();
            if (data.ClipData != null)
            {
                for (int i = 0; i < data.ClipData.ItemCount; i++)
                {
                    uris.Add(data.ClipData.GetItemAt(i).Uri);
                }
            }
            else if (data.Data != null)
            {
                uris.Add(data.Data);
            }
            return uris.Select(uri => new AndroidFile(folder ? DocumentFile.FromTreeUri(activity, uri) : DocumentFile.FromSingleUri(activity, uri))).ToArray();
        }
    }
}
