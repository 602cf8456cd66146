// Stand-ins for what the phone's platform gives MAUI on Android and net10.0 lacks: Preferences and
// SecureStorage (JSON files in the phone's folder), Connectivity (the phone's network), FileSystem,
// AppInfo (from the app's build), Launcher (prints what it opens), MainThread and the dispatcher
// (the phone's main queue), the named font sizes, and the window that shows alerts.
#nullable disable
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace StandInPhone;

internal static class Essentials
{
    public static PhoneNetwork Network { get; private set; }

    /// <summary>
    /// Each Essentials class has an internal SetDefault or SetCurrent that takes its implementation.
    /// </summary>
    public static void Install(string folder)
    {
        Network = new PhoneNetwork();
        Set(typeof(Preferences), "SetDefault", new FileStore(Path.Combine(folder, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new FileStore(Path.Combine(folder, "secure_storage.json")));
        Set(typeof(Connectivity), "SetCurrent", Network);
        Set(typeof(FileSystem), "SetCurrent", new PhoneFileSystem(folder));
        Set(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
        Set(typeof(Launcher), "SetDefault", new PhoneLauncher());
        Set(typeof(MainThread), "SetCustomImplementation", () => Phone.IsMainThread, (Action<Action>)Phone.Post);
        DispatcherProvider.SetCurrent(new PhoneDispatcher());
        DependencyService.Register<IFontNamedSizeService, PhoneFontSizes>();
    }

    private static void Set(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, arguments);
}

/// <summary>
/// Keys and values in a JSON object in one file, read and written on each call, so they outlast
/// the program as the phone's storage does. A file that is not such an object fails every read.
/// </summary>
internal sealed class FileStore(string path) : IPreferences, ISecureStorage
{
    /// <summary>
    /// sharedName is ignored throughout, so every shared container reads and writes this one file,
    /// where MAUI keeps each name apart.
    /// </summary>
    public bool ContainsKey(string key, string sharedName) => Read().ContainsKey(key);
    public void Remove(string key, string sharedName) => Remove(key);
    public void Clear(string sharedName) => RemoveAll();
    /// <summary>
    /// A null value is stored as an empty string here, where MAUI's Preferences.Set removes the
    /// key.
    /// </summary>
    public void Set<T>(string key, T value, string sharedName) => Edit(d => d[key] = Convert.ToString(value, CultureInfo.InvariantCulture));

    public T Get<T>(string key, T defaultValue, string sharedName) =>
        Read().TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public Task<string> GetAsync(string key) => Task.FromResult(Read().GetValueOrDefault(key));
    /// <summary>
    /// A null value is stored as is here, where MAUI's SecureStorage.SetAsync throws
    /// ArgumentNullException.
    /// </summary>
    public Task SetAsync(string key, string value) => Task.Run(() => Edit(d => d[key] = value));
    public bool Remove(string key) => Edit(d => d.Remove(key));
    public void RemoveAll() => Edit(d => d.Clear());

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();

    private bool Edit(Func<Dictionary<string, string>, object> change)
    {
        var values = Read();
        var result = change(values);
        File.WriteAllText(path, JsonSerializer.Serialize(values));
        return result is not false;
    }

    private bool Edit(Action<Dictionary<string, string>> change) => Edit(d => { change(d); return null; });
}

internal sealed class PhoneNetwork : IConnectivity
{
    private bool _on = true;

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    public NetworkAccess NetworkAccess => _on ? NetworkAccess.Internet : NetworkAccess.None;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => _on ? [ConnectionProfile.WiFi] : [];

    public void Switch(bool on)
    {
        _on = on;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

internal sealed class PhoneFileSystem(string folder) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

internal sealed class PhoneAppInfo : IAppInfo
{
    private static readonly AssemblyName App = typeof(PhoneAppInfo).Assembly.GetName();

    public string PackageName => App.Name;
    public string Name => App.Name;
    public Version Version => App.Version;
    public string VersionString => App.Version.ToString(3);
    public string BuildString => App.Version.Revision.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// These are fixed values in this stub; MAUI reports the device's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => Phone.Print("settings opened");
}

internal sealed class PhoneLauncher : ILauncher
{
    /// <summary>
    /// Always true here, where MAUI asks Android whether any app can handle the URI.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    private static Task<bool> Opened(string what)
    {
        Phone.Print($"opened {what}");
        return Task.FromResult(true);
    }
}

internal sealed class PhoneDispatcher : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !Phone.IsMainThread;
    public IDispatcher GetForCurrentThread() => this;
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("the stand-in phone has no timers");

    public bool Dispatch(Action action)
    {
        Phone.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Phone.Post(action));
        return true;
    }
}

internal sealed class PhoneFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Caption => 12,
        NamedSize.Medium => 18,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        _ => 14,
    };
}

/// <summary>
/// The handlers of the window and of the page: the page's alerts reach the window's services,
/// which answer DisplayAlert with the phone's own and every other service from the app's.
/// </summary>
internal sealed class WindowHandler() : ElementHandler<IWindow, Android.App.Activity>(new PropertyMapper<IWindow, WindowHandler>(), new CommandMapper<IWindow, WindowHandler>())
{
    protected override Android.App.Activity CreatePlatformElement() => Phone.Activity;
}

internal sealed class PageHandler() : ViewHandler<IView, Android.App.Activity>(new PropertyMapper<IView, PageHandler>())
{
    protected override Android.App.Activity CreatePlatformView() => Phone.Activity;
}

internal sealed class PhoneContext(IServiceProvider app) : IMauiContext, IKeyedServiceProvider
{
    private readonly Func<Page, AlertArguments, Task<bool>> _displayAlert = (page, alert) => Phone.OnAlert(alert);

    public IServiceProvider Services => this;
    public IMauiHandlersFactory Handlers => app.GetRequiredService<IMauiHandlersFactory>();

    public object GetService(Type serviceType) => app.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey) =>
        serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert" ? _displayAlert : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} for {serviceKey}");
}
