using System;
using Android.App;
using Android.Content;
using ISOCraft.Android.Utils;

namespace ISOCraft.Android.Privacy
{
    /// <summary>
    /// The privacy policy: shown until accepted, and whenever it is asked for.
    /// </summary>
    public static class AppPrivacy
    {
        private const string PREFERENCES = "privacy";
        private const string ACCEPTED = "accepted";

        /// <summary>
        /// Nothing here records acceptance. Until SetFirstLaunch runs, every call shows the dialog
        /// again; forceShow shows it even after that.
        /// </summary>
        public static void ShowPrivacyPolicy(Activity activity, bool forceShow, string accept, EventHandler<DialogClickEventArgs> acceptHandler,
            string exit, EventHandler<DialogClickEventArgs> exitHandler)
        {
            if (forceShow || !activity.GetSharedPreferences(PREFERENCES, FileCreationMode.Private).GetBoolean(ACCEPTED, false))
            {
                ActivityCommon.PromptDialog(activity, activity.GetString(Resource.String.action_privacy), activity.GetString(Resource.String.privacy_message),
                    accept, acceptHandler, exit, exitHandler);
            }
        }

        /// <summary>
        /// Records that the policy was accepted.
        /// </summary>
        public static void SetFirstLaunch(Context context)
        {
            // The store name and key must match those read in ShowPrivacyPolicy; renaming either
            // forgets earlier acceptances.
            context.GetSharedPreferences(PREFERENCES, FileCreationMode.Private).Edit().PutBoolean(ACCEPTED, true).Apply();
        }
    }
}
