// Stand-in for MAUI's Android layer, which is not served for net10.0: MauiApplication and
// MauiAppCompatActivity create the window from the app and send it the lifecycle calls that the
// Android activity gets; WebViewHandler and MauiWebViewClient join MAUI's WebView to the stand-in
// Android web view (Source to LoadUrl, Reload to Reload, page started and finished to Navigating
// and Navigated).
#nullable disable
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using StandInPhone;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        private IWindow _window;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var context = new PhoneContext(IPlatformApplication.Current.Services);
            _window = IPlatformApplication.Current.Application.CreateWindow(new Microsoft.Maui.ActivationState(context));
            Phone.Show(_window, context);
        }

        protected override void OnPostCreate(Bundle savedInstanceState) => _window.Created();
        protected override void OnResume() => _window.Activated();
        protected override void OnPause() => _window.Deactivated();
        protected override void OnStop() => _window.Stopped();
        protected override void OnRestart() => _window.Resumed();
        protected override void OnDestroy() => _window.Destroying();
    }
}

namespace Microsoft.Maui.Handlers
{
    public class WebViewHandler : ViewHandler<IWebView, Android.Webkit.WebView>, IWebViewDelegate
    {
        /// <summary>
        /// Only Source is mapped in this stub; MAUI's mapper also handles properties such as
        /// UserAgent, which are ignored here.
        /// </summary>
        public static IPropertyMapper<IWebView, WebViewHandler> Mapper = new PropertyMapper<IWebView, WebViewHandler>(ViewMapper)
        {
            [nameof(IWebView.Source)] = MapSource,
        };

        /// <summary>
        /// Only Reload is mapped; GoBack, GoForward and Eval, which MAUI handles, do nothing here.
        /// </summary>
        public static CommandMapper<IWebView, WebViewHandler> CommandMapper = new(ViewCommandMapper)
        {
            [nameof(IWebView.Reload)] = MapReload,
        };

        public WebViewHandler() : base(Mapper, CommandMapper) { }

        protected override Android.Webkit.WebView CreatePlatformView() => new(Phone.Activity);

        protected override void ConnectHandler(Android.Webkit.WebView platformView) =>
            platformView.SetWebViewClient(new Microsoft.Maui.Platform.MauiWebViewClient(this));

        public static void MapSource(WebViewHandler handler, IWebView webView) => webView.Source?.Load(handler);

        void IWebViewDelegate.LoadUrl(string url) => PlatformView.LoadUrl(url);

        /// <summary>
        /// An HTML source throws here, where MAUI loads the HTML into the web view.
        /// </summary>
        void IWebViewDelegate.LoadHtml(string html, string baseUrl) => throw new NotSupportedException("the stand-in web view loads URLs only");

        public static void MapReload(WebViewHandler handler, IWebView webView, object arg) => handler.PlatformView.Reload();
    }
}

namespace Microsoft.Maui.Platform
{
    public class MauiWebViewClient(Microsoft.Maui.Handlers.WebViewHandler handler) : WebViewClient
    {
        private WebNavigationResult _result;

        public override void OnPageStarted(Android.Webkit.WebView view, string url)
        {
            _result = WebNavigationResult.Success;
            handler.VirtualView?.Navigating(WebNavigationEvent.NewPage, url);
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url) =>
            handler.VirtualView?.Navigated(WebNavigationEvent.NewPage, url, _result);

        public override void OnReceivedError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (request?.IsForMainFrame == true)
                _result = WebNavigationResult.Failure;
        }
    }
}
