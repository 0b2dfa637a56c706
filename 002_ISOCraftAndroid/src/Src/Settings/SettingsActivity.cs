using Android.App;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace ISOCraft.Android.Src.Settings
{
    /// <summary>
    /// A switch for each setting; a change is saved at once.
    /// </summary>
    [Activity(Label = "@string/menu_settings", Theme = "@style/AppTheme")]
    public class SettingsActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Settings);
            ISOSettings settings = ISOSettings.getInstance();

            Switch joliet = FindViewById<Switch>(Resource.Id.joliet_switch);
            // The stored value is set before the handler is attached, so loading it doesn't write
            // it straight back.
            joliet.Checked = settings.GetUseJoliet();
            // Each toggle is saved at once, with no Save step.
            joliet.CheckedChange += (sender, e) => settings.SetUseJoliet(e.IsChecked);

            Switch thumbnails = FindViewById<Switch>(Resource.Id.thumbnails_switch);
            thumbnails.Checked = settings.GetShowThumbnails();
            thumbnails.CheckedChange += (sender, e) => settings.SetShowThumbnails(e.IsChecked);
        }
    }
}
