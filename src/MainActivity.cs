using Android.App;
using Android.Content.PM;

namespace DorlaZo.Mobile;

/// <summary>
/// MainLauncher makes this the activity opened from the launcher icon. The splash theme shows while
/// MAUI starts, and MauiAppCompatActivity hosts the whole app.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true,
    // The activity handles these configuration changes itself instead of
    // being destroyed and recreated: rotation, screen size and layout
    // changes, UI mode (dark/light) switches and density changes from
    // the accessibility display-size slider.
    ConfigurationChanges = ConfigChanges.Orientation
                         | ConfigChanges.ScreenLayout
                         | ConfigChanges.UiMode
                         | ConfigChanges.ScreenSize
                         | ConfigChanges.SmallestScreenSize
                         | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
