// Stand-in for Android's WebView and its cookie jar (Android.Webkit). The web view fetches no page:
// on the main thread it reports page started, a received error while the phone's network is off,
// and page finished to its client, as a real one does, and it hands downloads to its listener.
#nullable disable
using Microsoft.Maui.Networking;
using StandInPhone;

namespace Android.Webkit;

public interface IValueCallback
{
    void OnReceiveValue(Java.Lang.Object value);
}

public interface IDownloadListener
{
    void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
}

public interface IWebResourceRequest
{
    Android.Net.Uri Url { get; }
    bool IsForMainFrame { get; }
}

public class WebResourceError(string description) : Java.Lang.Object
{
    public string Description => description;
}

public class WebSettings : Java.Lang.Object
{
    public bool AllowContentAccess { get; set; }
    public bool AllowFileAccess { get; set; }
    public bool DomStorageEnabled { get; set; }
    public bool SupportMultipleWindows { get; private set; }

    public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
}

public class WebViewClient : Java.Lang.Object
{
    public virtual void OnPageStarted(WebView view, string url) { }
    public virtual void OnPageFinished(WebView view, string url) { }
    public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
}

public class WebView(Android.Content.Context context) : Java.Lang.Object
{
    public Android.Content.Context Context => context;
    public WebSettings Settings { get; } = new();
    public string Url { get; private set; }
    public bool AcceptsThirdPartyCookies { get; internal set; }
    public WebViewClient Client { get; private set; }
    public IDownloadListener DownloadListener { get; private set; }

    public void SetWebViewClient(WebViewClient client) => Client = client;

    public void SetDownloadListener(IDownloadListener listener) => DownloadListener = listener;

    public void LoadUrl(string url)
    {
        Url = url;
        Phone.Post(Load);
    }

    public void Reload() => Phone.Post(Load);

    private void Load()
    {
        Client?.OnPageStarted(this, Url);
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            Client?.OnReceivedError(this, new MainFrameRequest(Android.Net.Uri.Parse(Url)), new WebResourceError("net::ERR_INTERNET_DISCONNECTED"));
        Client?.OnPageFinished(this, Url);
    }

    private sealed record MainFrameRequest(Android.Net.Uri Url) : IWebResourceRequest
    {
        public bool IsForMainFrame => true;
    }
}

/// <summary>
/// The jar is in memory, as the web view process's own: a new start of the program starts empty.
/// Cookies are kept by host; one with expires= or max-age= is persistent, the others are session
/// cookies.
/// </summary>
public class CookieManager : Java.Lang.Object
{
    private readonly Dictionary<string, Dictionary<string, (string Value, bool Persistent)>> _jar = new();

    public static CookieManager Instance { get; internal set; } = new();
    public bool AcceptCookie { get; private set; }

    public void SetAcceptCookie(bool accept) => AcceptCookie = accept;

    public void SetAcceptThirdPartyCookies(WebView webView, bool accept) => webView.AcceptsThirdPartyCookies = accept;

    public void SetCookie(string url, string value)
    {
        var parts = value.Split(';', StringSplitOptions.TrimEntries);
        var nameValue = parts[0].Split('=', 2);
        bool persistent = parts.Skip(1).Any(a => a.StartsWith("expires=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("max-age=", StringComparison.OrdinalIgnoreCase));
        if (nameValue[0].Length > 0)
            Cookies(url)[nameValue[0]] = (nameValue.ElementAtOrDefault(1) ?? "", persistent);
    }

    public string GetCookie(string url)
    {
        var cookies = Cookies(url);
        return cookies.Count == 0 ? null : string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value.Value}"));
    }

    public void RemoveAllCookies(IValueCallback callback) => Remove(_ => true, callback);

    public void RemoveSessionCookies(IValueCallback callback) => Remove(c => !c.Value.Persistent, callback);

    // The jar lives in memory only, so there is nothing to write.
    public void Flush() { }

    private Dictionary<string, (string Value, bool Persistent)> Cookies(string url)
    {
        string host = System.Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";
        return _jar.TryGetValue(host, out var cookies) ? cookies : _jar[host] = new();
    }

    private void Remove(Func<KeyValuePair<string, (string Value, bool Persistent)>, bool> which, IValueCallback callback)
    {
        bool removed = false;
        foreach (var cookies in _jar.Values)
            foreach (var cookie in cookies.Where(which).ToList())
                removed |= cookies.Remove(cookie.Key);
        callback?.OnReceiveValue(new Java.Lang.Boolean(removed));
    }
}
