/*
 * Android launcher activity that sets the window to resize for the soft keyboard. For its lifetime
 * it listens for download-complete broadcasts with one receiver instance, registered on create and
 * unregistered on destroy. The listed configuration changes, such as rotation or density, are
 * delivered to the running activity instead of recreating it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.View;
using Android.Views;
using Microsoft.Maui.Devices;

namespace MatrixOnGo;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, LaunchMode = LaunchMode.SingleTop)]
public class MainActivity : MauiAppCompatActivity
{
    private readonly MatrixOnGo.Platforms.Android.Handlers.DownloadCompleteReceiver _downloadReceiver = new();

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Set adjust resize mode
        if (Window != null)
            Window.SetSoftInputMode(SoftInput.AdjustResize);

        var filter = new IntentFilter("android.intent.action.DOWNLOAD_COMPLETE");

        // From Android 13 (Tiramisu) on, a receiver registered at runtime must declare whether it
        // is exported. NotExported stops other apps from delivering broadcasts to it.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            RegisterReceiver(_downloadReceiver, filter, ReceiverFlags.NotExported);
        else
            RegisterReceiver(_downloadReceiver, filter);
    }

    protected override void OnDestroy()
    {
        // Each created activity removes the receiver that its OnCreate registered.
        UnregisterReceiver(_downloadReceiver);
        base.OnDestroy();
    }
}
