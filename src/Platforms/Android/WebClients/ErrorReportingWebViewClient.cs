using Android.Webkit;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace MatrixOnGo.Platforms.Android.WebClients
{
    /// <summary>
    /// Hands each error the web view receives to MainPage as an ErrorMessage, which shows it on the
    /// error screen.
    /// </summary>
    public class ErrorReportingWebViewClient : MauiWebViewClient
    {
        public ErrorReportingWebViewClient(WebViewHandler handler) : base(handler)
        {
        }

        public override void OnReceivedError(global::Android.Webkit.WebView? view, IWebResourceRequest? request, WebResourceError? error)
        {
            base.OnReceivedError(view, request, error);
            WeakReferenceMessenger.Default.Send(new ErrorMessage(error?.Description ?? "Unknown error"));
        }
    }
}
