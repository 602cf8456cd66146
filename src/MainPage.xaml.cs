/*
 * Hosts the web portal in a WebView with pull-to-refresh, a loading indicator and an error panel,
 * and persists cookies through the injected service. LoadWebViewAsync checks connectivity, sets
 * the start address once, restores cookies and reloads. Load exceptions, failed navigations and
 * ErrorMessage messages all end in ShowError, which hides the WebView and shows the error panel.
 * The messenger and connectivity handlers are attached while the page is shown and detached on
 * disappearing, after cookies are stored. Navigating to a logout URL sets a preference flag, so
 * the next appearance clears persistent cookies instead of loading.
 */
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using MatrixOnGo.Services;
using Microsoft.Maui.Networking;

namespace MatrixOnGo;

public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    private readonly IPersistentCookieService _cookieService;
    private bool _isRefreshing;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            // Notification fires only on an actual change, so setting the same value twice raises
            // PropertyChanged once.
            if (_isRefreshing != value)
            {
                _isRefreshing = value;
                OnPropertyChanged();
            }
        }
    }

    public ICommand RefreshCommand { get; }

    public MainPage(IPersistentCookieService cookieService)
    {
        InitializeComponent();
        _cookieService = cookieService;

        // Subscribe to WeakReferenceMessenger for ErrorMessage
        WeakReferenceMessenger.Default.Register<ErrorMessage>(this, HandleWebViewError);

        RefreshCommand = new Command(OnRefresh);
        BindingContext = this; // Enables IsRefreshing and RefreshCommand binding
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
    }

    private async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        if (e.NetworkAccess == NetworkAccess.Internet)
        {
            // Reloads only when content is not already on screen, that is, when the WebView is
            // hidden or the error panel is showing.
            if (!webView.IsVisible || errorLayout.IsVisible)
            {
                await LoadWebViewAsync();
            }
        }
        else
        {
            // The alert is marshalled onto the UI thread before it is displayed.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlert("Warning", "Internet access has been lost.", "OK");
            });
        }
    }

    // Handler for pull-to-refresh
    private void OnRefresh()
    {
        // The RefreshView spinner is turned off in WebView_Navigated once this reload finishes.
        webView.Reload();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnDisappearing removes the handlers, so a page that appears again registers them anew.
        if (!WeakReferenceMessenger.Default.IsRegistered<ErrorMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ErrorMessage>(this, HandleWebViewError);
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }
        await HandleAppearingAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        // Cookies are stored before the handlers are detached, so the handlers stay attached until
        // the store completes.
        await _cookieService.StoreAllCookiesAsync("https://portal.example/internalweb");
        WeakReferenceMessenger.Default.Unregister<ErrorMessage>(this);
        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
    }

    private async Task HandleAppearingAsync()
    {
        try
        {
            // The flag is removed before the cookies are cleared, so the clearing happens once.
            // This appearance then returns without loading the page.
            if (Preferences.Get("WasLoggingOut", false))
            {
                Preferences.Remove("WasLoggingOut");
                await _cookieService.ClearAllPersistentCookiesAsync();
                return;
            }

            await LoadWebViewAsync();
        }
        catch
        {

        }
    }

    private async Task ClearCookiesAndReload()
    {
        await LoadWebViewAsync();
    }

    private async Task LoadWebViewAsync()
    {
        if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
        {
            errorLayout.IsVisible = false;
            webView.IsVisible = true;
            loadingIndicator.IsVisible = true;

            try
            {
                // Set the source only if no URL is set yet
                if (webView.Source == null || (webView.Source is UrlWebViewSource existingSource && existingSource.Url == null))
                {
                    webView.Source = "https://portal.example/internalweb";
                }

                // Saved cookies are put back before Reload, so the reloaded request runs with them
                // in place.
                await _cookieService.RestoreAllCookiesAsync("https://portal.example/internalweb");
                webView.Reload();
            }
            catch (Exception ex)
            {
                ShowError("Failed to load content", ex);
            }
        }
        else
        {
            ShowError("No internet connection");
        }
    }


    private void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        loadingIndicator.IsVisible = true;
        // Case-insensitive substring test: for example, a URL containing
        // "/account/logout?returnUrl=x" matches.
        if (e.Url.Contains(@"/Account/Logout", StringComparison.OrdinalIgnoreCase))
        {
            Preferences.Set("WasLoggingOut", true);
        }

    }

    private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        loadingIndicator.IsVisible = false;
        if (refreshView.IsRefreshing)
        {
            refreshView.IsRefreshing = false; // stop the refresh spinner
        }

        // Any non-success result replaces the page with the error panel, even after an earlier
        // successful load.
        if (e.Result != WebNavigationResult.Success)
        {
            ShowError("Navigation failed");
            return;
        }

        errorLayout.IsVisible = false;
        webView.IsVisible = true;
    }

    private async void OnRetryClicked(object sender, EventArgs e)
    {
        await LoadWebViewAsync();
    }

    private void HandleWebViewError(object recipient, ErrorMessage message)
    {
        // ShowError changes visual elements, so it is dispatched to the main thread regardless of
        // which thread sent the message.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ShowError("Failed to load content", new Exception(message.Value));
        });
    }

    private void ShowError(string message, Exception ex = null)
    {
        loadingIndicator.IsVisible = false;
        webView.IsVisible = false;
        errorLayout.IsVisible = true;
        // With no exception, ex?.Message is null and concatenates as empty, so the text is the
        // message followed by a trailing newline.
        errorMessage.Text = message + "\n" + ex?.Message;
    }
}
