// Stand-in for the Android SDK (Mono.Android and AndroidX are not served here): only the types and
// members that the app calls. What they do is real on the stand-in phone (StandInPhone.Phone):
// activities and their lifecycle, broadcasts to registered receivers, toasts and started
// activities printed (an intent may not carry a file:// URI out of the app), a viewer lookup over
// the phone's installed viewers.
#nullable disable
using System.Reflection;
using StandInPhone;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Empty in this stub; Xamarin's Java.Lang.Object.Dispose releases the JNI reference to the
        /// Java peer.
        /// </summary>
        public void Dispose() { }
    }

    public class Boolean(bool value) : Object
    {
        public override string ToString() => value ? "true" : "false";
    }
}

namespace Java.IO { }
namespace AndroidX.Core.View { }
namespace AndroidX.SwipeRefreshLayout.Widget { }
namespace Android.Graphics { }
namespace Android.Content.Res { }

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public class FileUriExposedException(string message) : Exception(message);

    // The phone is Android 9 (API 28), as OperatingSystem.IsAndroidVersionAtLeast(29) is false here.
    public enum BuildVersionCodes { Lollipop = 21, P = 28, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
    }
}

namespace Android.Views
{
    public enum SoftInput { AdjustResize = 16 }

    public class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }
}

namespace Android.Net
{
    public class Uri(string text) : Java.Lang.Object
    {
        public static Uri Parse(string text) => new(text);

        /// <summary>
        /// Here, text that is not an absolute URI throws UriFormatException, and an empty path
        /// gives an empty string; Android's Uri parses any text and gives null for an empty path.
        /// </summary>
        public string LastPathSegment => System.Uri.UnescapeDataString(new System.Uri(text).Segments[^1].TrimEnd('/'));

        public override string ToString() => text;
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        int GetInt(int columnIndex);
        string GetString(int columnIndex);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public enum LaunchMode { Multiple, SingleTop }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The installed viewers are MIME types, from MATRIXONGO_VIEWERS (comma-separated); a viewer
        /// takes an intent of its own type, and a viewer for */* takes any.
        /// </summary>
        public ComponentName ResolveActivity(Intent intent)
        {
            var viewers = (System.Environment.GetEnvironmentVariable("MATRIXONGO_VIEWERS") ?? "application/pdf").Split(',', StringSplitOptions.TrimEntries);
            var viewer = viewers.FirstOrDefault(v => v == intent.Type || v == "*/*");
            return viewer == null ? null : new ComponentName("viewer", viewer);
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

    public enum ReceiverFlags { Exported = 2, NotExported = 4 }

    public class ComponentName(string package, string name) : Java.Lang.Object
    {
        public override string ToString() => $"{package}/{name}";
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string DownloadService = "download";

        public PM.PackageManager PackageManager { get; } = new();

        /// <summary>
        /// Other names give null here, where Android returns the named system service.
        /// </summary>
        public object GetSystemService(string name) => name == DownloadService ? Android.App.DownloadManager.Instance : null;

        /// <summary>
        /// As on Android 7 and later, an intent that carries a file:// URI may not leave the app.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Data?.ToString().StartsWith("file:") == true)
                throw new Android.OS.FileUriExposedException($"{intent.Data} exposed beyond app through Intent.getData()");
            // When no viewer resolves, this only prints a null component, where Android's
            // StartActivity throws ActivityNotFoundException.
            Phone.Print($"activity started: {intent} by {intent.ResolveActivity(PackageManager)}");
        }

        /// <summary>
        /// The flags are ignored in this stub, and the null return matches Android only when no
        /// sticky broadcast fits the filter.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags = ReceiverFlags.Exported)
        {
            Phone.Receivers.Add((receiver, filter));
            return null;
        }

        /// <summary>
        /// An unknown receiver is silently ignored here; Android throws IllegalArgumentException
        /// for a receiver that is not registered.
        /// </summary>
        public void UnregisterReceiver(BroadcastReceiver receiver) => Phone.Receivers.RemoveAll(r => r.Receiver == receiver);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter(string action) : Java.Lang.Object
    {
        public string Action => action;
    }

    public class Intent(string action) : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        private readonly Dictionary<string, long> _extras = new();

        public string Action => action;
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent PutExtra(string name, long value)
        {
            _extras[name] = value;
            return this;
        }

        public long GetLongExtra(string name, long defaultValue) => _extras.GetValueOrDefault(name, defaultValue);

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            (Data, Type) = (data, type);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public ComponentName ResolveActivity(PM.PackageManager packageManager) => packageManager.ResolveActivity(this);

        public override string ToString() => $"{Action} {Data} ({Type})";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast(string text) : Java.Lang.Object
    {
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new(text);

        public void Show() => Phone.Print($"toast: {text}");
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute(string[] actions) : Attribute
    {
        public string[] Actions => actions;
    }

    public abstract class Application : Android.Content.Context
    {
        public virtual void OnCreate() { }
    }

    /// <summary>
    /// The phone calls the lifecycle in Android's order: Launch on start, Sleep and Wake for the
    /// app going to the background and coming back, Destroy when the user quits or relaunches.
    /// </summary>
    public class Activity : Android.Content.Context
    {
        public Android.Views.Window Window { get; } = new();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnPostCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnRestart() { }
        protected virtual void OnDestroy() { }

        /// <summary>
        /// There is no OnStart here; Android calls onStart after OnCreate and after OnRestart,
        /// before OnPostCreate and OnResume.
        /// </summary>
        internal void Launch() { OnCreate(null); OnPostCreate(null); OnResume(); }
        internal void Sleep() { OnPause(); OnStop(); }
        internal void Wake() { OnRestart(); OnResume(); }
        internal void Destroy() { OnPause(); OnStop(); OnDestroy(); }
    }
}
