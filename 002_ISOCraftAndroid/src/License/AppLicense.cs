using System;
using System.IO;
using Android.App;
using Android.Content;
using ISOCraft.Android.Utils;

namespace ISOCraft.Android.License
{
    /// <summary>
    /// The terms of use: shown at launch until accepted, and whenever they are asked for.
    /// </summary>
    public static class AppLicense
    {
        private const string PREFERENCES = "license";
        private const string ACCEPTED = "accepted";

        /// <summary>
        /// Shows the text and returns true when forced or not yet accepted; otherwise returns false.
        /// </summary>
        public static bool ShowLicense(Activity activity, string text, bool forceShow, string positive,
            EventHandler<DialogClickEventArgs> positiveHandler = null, string negative = null, EventHandler<DialogClickEventArgs> negativeHandler = null)
        {
            if (!forceShow && activity.GetSharedPreferences(PREFERENCES, FileCreationMode.Private).GetBoolean(ACCEPTED, false))
            {
                return false;
            }
            ActivityCommon.PromptDialog(activity, activity.GetString(Resource.String.app_name), text, positive, positiveHandler, negative, negativeHandler);
            return true;
        }

        public static string GetLicenseHeader(Context context)
        {
            return context.GetString(Resource.String.license_header) + "\n\n";
        }

        public static string GetLicenseText(Context context, int rawId)
        {
            using (StreamReader reader = new StreamReader(context.Resources.OpenRawResource(rawId)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Records that the terms were accepted.
        /// </summary>
        public static void SetFirstLaunch(Context context)
        {
            context.GetSharedPreferences(PREFERENCES, FileCreationMode.Private).Edit().PutBoolean(ACCEPTED, true).Apply();
        }
    }
}
