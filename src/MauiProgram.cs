using CommunityToolkit.Mvvm.Messaging;
using MatrixOnGo.Services;
using Microsoft.Extensions.Logging;

#if ANDROID
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using AndroidX.SwipeRefreshLayout.Widget;
using MatrixOnGo.Platforms.Android.Handlers;
using MatrixOnGo.Platforms.Android.Services;
using MatrixOnGo.Platforms.Android.WebClients;
using Java.IO;
#elif WINDOWS
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.Contacts;
#elif IOS
using Foundation;
using UIKit;
#endif

namespace MatrixOnGo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .ConfigureMauiHandlers(handlers =>
            {
#if ANDROID
                handlers.AddHandler(typeof(Microsoft.Maui.Controls.WebView), typeof(AndroidWebViewHandler));
#endif
            });

#if ANDROID
        builder.Services.AddSingleton<IPersistentCookieService, PersistentCookieService>();
#if DEBUG
        builder.Logging.AddDebug();
#endif
#endif

        builder.Services.AddTransient<MainPage>();

        return builder.Build();
    }
}
