// The stand-in phone: it starts the app as Android does (the [Application] class, then the
// MainLauncher activity), keeps the phone's storage in one folder (MATRIXONGO_PHONE_DIR), runs the
// main thread's queue and reads the user's commands, one a line. After each command it prints one
// line with the page's state.
#nullable disable
using System.Collections.Concurrent;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Webkit;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Platform;
using ControlsWindow = Microsoft.Maui.Controls.Window;

namespace StandInPhone;

public static class Phone
{
    public const string UserAgent = "Mozilla/5.0 (Linux; Android 9; Stand-in Phone; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Mobile Safari/537.36";
    private static readonly object PrintLock = new();
    private static BlockingCollection<Action> _mainQueue = new();
    private static int _mainThread, _pending;
    private static IWindow _window;
    private static Microsoft.Maui.Controls.WebView _webView;

    public static TextWriter Out { get; set; } = Console.Out;
    public static string Folder { get; private set; }
    public static Activity Activity { get; private set; }
    public static Page Page => ((ControlsWindow)_window).Page;
    public static Android.Webkit.WebView WebView => (Android.Webkit.WebView)_webView.Handler.PlatformView;
    public static AlertArguments Alert { get; private set; }
    public static List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers { get; } = new();

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null && Run(line.Trim())) { }
        if (line == null)
            Run("quit");
    }

    /// <summary>
    /// A new start of the program: empty queue and cookie jar, the network on, and the storage of
    /// the phone's folder.
    /// </summary>
    public static void Start()
    {
        Folder = Environment.GetEnvironmentVariable("MATRIXONGO_PHONE_DIR") ?? Path.Combine(Path.GetTempPath(), "matrixongo-phone");
        Directory.CreateDirectory(Folder);
        _mainThread = Environment.CurrentManagedThreadId;
        _mainQueue = new();
        (Alert, CookieManager.Instance, DownloadManager.Instance) = (null, new(), new());
        Receivers.Clear();
        Essentials.Install(Folder);

        var application = (Android.App.Application)Activator.CreateInstance(typeof(Phone).Assembly.GetTypes().Single(t => t.IsDefined(typeof(ApplicationAttribute))), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
        application.OnCreate();
        Launch();
        Settle();
        PrintState();
    }

    /// <summary>
    /// The launcher starts a new MainLauncher activity in the running process.
    /// </summary>
    private static void Launch()
    {
        Activity = (Activity)Activator.CreateInstance(typeof(Phone).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        Activity.Launch();
    }

    /// <summary>
    /// Runs one of the user's commands; false once the user has quit.
    /// </summary>
    public static bool Run(string line)
    {
        var (command, argument) = line.Split(' ', 2) is var parts ? (parts[0], parts.ElementAtOrDefault(1) ?? "") : default;
        switch (command)
        {
            case "open": WebView.LoadUrl(argument); break;
            case "pull": Shown(Page).OfType<RefreshView>().First().IsRefreshing = true; break;
            case "tap": Tap(argument); break;
            case "network": Essentials.Network.Switch(argument == "on"); break;
            case "cookie": CookieManager.Instance.SetCookie(WebView.Url, argument); break;
            case "download":
                var download = argument.Split(' ', 3);
                WebView.DownloadListener?.OnDownloadStart(download[0], UserAgent, download.ElementAtOrDefault(2), download.ElementAtOrDefault(1), -1);
                break;
            case "sleep": Activity.Sleep(); break;
            case "resume": Activity.Wake(); break;
            case "relaunch":
                Activity.Destroy();
                Settle();
                Launch();
                break;
            case "quit":
                Activity.Destroy();
                Settle();
                Print("app closed");
                return false;
            default:
                Print("commands: open URL | pull | tap TEXT | network on|off | cookie NAME=VALUE | download URL MIME [CONTENT-DISPOSITION] | sleep | resume | relaunch | quit");
                return true;
        }
        Settle();
        PrintState();
        return true;
    }

    public static void Print(string text)
    {
        lock (PrintLock)
            Out.WriteLine(text);
    }

    public static void Post(Action work) => _mainQueue.Add(work);

    public static bool IsMainThread => Environment.CurrentManagedThreadId == _mainThread;

    /// <summary>
    /// Work the phone does off the main thread (a download's fetch); Settle waits for it.
    /// </summary>
    public static void Track(Task work)
    {
        Interlocked.Increment(ref _pending);
        work.ContinueWith(_ => Interlocked.Decrement(ref _pending));
    }

    /// <summary>
    /// Runs the main thread's queue until it has been idle for a moment and the phone's own work
    /// is done, or until the condition holds.
    /// </summary>
    public static bool Settle(Func<bool> until = null, int idleMilliseconds = 300)
    {
        while (until?.Invoke() != true)
        {
            if (_mainQueue.TryTake(out var work, idleMilliseconds))
                work();
            else if (Volatile.Read(ref _pending) == 0)
                return until == null;
        }
        return true;
    }

    /// <summary>
    /// Delivered on the main thread to each receiver registered for the intent's action.
    /// </summary>
    internal static void Broadcast(Intent intent) => Post(() =>
    {
        foreach (var (receiver, filter) in Receivers.ToList())
            if (filter.Action == intent.Action)
                receiver.OnReceive(Activity, intent);
    });

    internal static void Show(IWindow window, IMauiContext context)
    {
        _window = window;
        foreach (var (handler, view) in new (IElementHandler, IElement)[] { (new WindowHandler(), window), (new PageHandler(), Page) })
        {
            handler.SetMauiContext(context);
            handler.SetVirtualView(view);
        }
        _webView = Shown(Page, all: true).OfType<Microsoft.Maui.Controls.WebView>().Single();
        _webView.ToHandler(context);
    }

    internal static Task<bool> OnAlert(AlertArguments alert)
    {
        Alert = alert;
        Print($"alert: {alert.Title}: {alert.Message} [{string.Join("] [", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]");
        return alert.Result.Task;
    }

    private static void Tap(string text)
    {
        if (Alert != null)
        {
            if (text != Alert.Accept && text != Alert.Cancel)
            {
                Print($"the alert \"{Alert.Title}\" is showing");
                return;
            }
            var alert = Alert;
            Alert = null;
            alert.SetResult(text == alert.Accept);
            return;
        }
        var button = Shown(Page).OfType<Button>().FirstOrDefault(b => b.Text == text);
        if (button == null)
            Print($"no button \"{text}\" on the screen");
        else
            button.SendClicked();
    }

    private static IEnumerable<Element> Shown(IVisualTreeElement parent, bool all = false) =>
        parent.GetVisualChildren().OfType<VisualElement>().Where(e => all || e.IsVisible).SelectMany(e => Shown(e, all).Prepend(e));

    public static string State()
    {
        var shown = Shown(Page).ToList();
        var texts = shown.OfType<Label>().Select(l => $"\"{l.Text?.Replace("\n", "\\n")}\"").Concat(shown.OfType<Button>().Select(b => $"[{b.Text}]")).ToList();
        return $"screen: {Page.GetType().Name}" +
               $" | web view {(shown.Contains(_webView) ? "shown" : "hidden")} {WebView.Url} cookies \"{CookieManager.Instance.GetCookie(WebView.Url)}\"" +
               $" | loading {(shown.OfType<ActivityIndicator>().Any() ? "on" : "off")}" +
               $" | refreshing {(shown.OfType<RefreshView>().Any(r => r.IsRefreshing) ? "on" : "off")}" +
               $" | error screen {(texts.Count == 0 ? "hidden" : "shown " + string.Join(" ", texts))}";
    }

    private static void PrintState() => Print(State());
}
