/*
 * Drives the app through the phone's commands and checks what the phone prints or holds. It covers
 * the wiring at launch, the error screen on lost network or web view errors, cookies across
 * restarts and logout, the version check against a LocalServer, and portal downloads. Every class
 * inherits PhoneTest, so every test starts from an emptied phone folder. Start launches the app
 * and Run feeds it commands, and each returns only the output printed since it began. Output
 * checks match substrings of that text, so the exact wording and quoting inside each expected
 * string matter.
 */
using Android.Webkit;
using MatrixOnGo.Platforms.Android.Handlers;
using MatrixOnGo.Platforms.Android.WebClients;
using StandInPhone;
using Xunit;

namespace MatrixOnGo.Tests;

public class LaunchTests : PhoneTest
{
    [Fact]
    public void StartShowsMainPageWithTheConnectedWebViewAndTheDownloadReceiver()
    {
        var output = Start();

        Assert.IsType<MainPage>(Phone.Page);
        Assert.IsType<AndroidWebViewHandler>(Phone.Page.FindByName<Microsoft.Maui.Controls.WebView>("webView").Handler);
        Assert.True(CookieManager.Instance.AcceptCookie);
        Assert.True(Phone.WebView.AcceptsThirdPartyCookies);
        Assert.IsType<ErrorReportingWebViewClient>(Phone.WebView.Client);
        Assert.IsType<AndroidDownloadListener>(Phone.WebView.DownloadListener);
        // Exactly one broadcast receiver is registered at launch, and its filter is for completed
        // downloads.
        var (receiver, filter) = Assert.Single(Phone.Receivers);
        Assert.IsType<DownloadCompleteReceiver>(receiver);
        Assert.Equal("android.intent.action.DOWNLOAD_COMPLETE", filter.Action);
        Assert.Contains($"web view shown {Portal} ", output);
    }
}

public class PortalPageTests : PhoneTest
{
    /// <summary>
    /// Unlike the web view's own request, whose IsForMainFrame is always true, this lets a test
    /// report an error for a request that is not for the main frame.
    /// </summary>
    private sealed record Request(Android.Net.Uri Url, bool IsForMainFrame) : IWebResourceRequest;

    [Fact]
    public void OfflineShowsTheErrorScreenAndTheNetworkComingBackReloads()
    {
        Start();

        Assert.Contains("alert: Warning: Internet access has been lost. [OK]", Run("network off"));
        // With the network off, the web view's load reports a main-frame disconnected error, and
        // after the pull the screen reads Navigation failed rather than the error's description,
        // with refreshing stopped.
        var failed = Run("tap OK", "pull");
        Assert.Contains("error screen shown \"Navigation failed\\n\" [Try Again]", failed);
        Assert.Contains("refreshing off", failed);
        // Try Again while still offline hides the web view and names the lost connection instead.
        var retried = Run("tap Try Again");
        Assert.Contains("web view hidden", retried);
        Assert.Contains("error screen shown \"No internet connection\\n\"", retried);

        // Bringing the network back shows the portal again and hides the error screen without any
        // tap.
        var back = Run("network on");
        Assert.Contains($"web view shown {Portal} ", back);
        Assert.Contains("error screen hidden", back);
    }

    [Fact]
    public void AReceivedWebViewErrorShowsItsDescriptionAndTryAgainLoadsThePage()
    {
        Start();

        // The error is raised straight on the installed client for a request that is not for the
        // main frame, so the screen text is Failed to load content followed by the description.
        Phone.WebView.Client.OnReceivedError(Phone.WebView, new Request(Android.Net.Uri.Parse(Portal), false), new WebResourceError("net::ERR_NAME_NOT_RESOLVED"));
        // The client is called here from the test rather than from the phone's own load, so Settle
        // runs before State is read.
        Phone.Settle();
        Assert.Contains("error screen shown \"Failed to load content\\nnet::ERR_NAME_NOT_RESOLVED\"", Phone.State());

        Assert.Contains("error screen hidden", Run("tap Try Again"));
    }

    [Fact]
    public void AfterARelaunchTheLostNetworkAndWebViewErrorsAreStillHandled()
    {
        Start();
        // Both the lost-network alert and the web view error handling are checked again after a
        // relaunch.
        Run("relaunch");

        Assert.Contains("alert: Warning: Internet access has been lost. [OK]", Run("network off"));
        Run("tap OK", "network on");
        Phone.WebView.Client.OnReceivedError(Phone.WebView, new Request(Android.Net.Uri.Parse(Portal), false), new WebResourceError("net::ERR_CONNECTION_RESET"));
        Phone.Settle();
        Assert.Contains("error screen shown \"Failed to load content\\nnet::ERR_CONNECTION_RESET\"", Phone.State());
    }
}

public class CookieTests : PhoneTest
{
    [Fact]
    public void SignInCookiesComeBackAfterARestart()
    {
        Start();
        // session=abc carries neither expires= nor max-age=, so CookieManager marks it a session
        // cookie. Its return after quit and Start comes from the app's own restore, the same
        // storage the next test reads from secure_storage.json.
        Run("cookie session=abc", "quit");

        Assert.Contains("cookies \"session=abc\"", Start());
        Assert.Equal("session=abc", CookieManager.Instance.GetCookie(Portal));
    }

    [Fact]
    public void LogoutClearsTheJarAndSecureStorageAtTheNextStart()
    {
        Start();
        // After quit, secure_storage.json still holds the cookie even though the logout page was
        // opened, so the clearing only shows at the following Start.
        Run("cookie session=abc", "sleep", "resume", $"open {Portal}/Account/Logout", "quit");
        Assert.Contains("session=abc", File.ReadAllText(Path.Combine(Folder, "secure_storage.json")));

        Start();

        Assert.Null(CookieManager.Instance.GetCookie(Portal));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(Folder, "secure_storage.json")));
    }
}

public class UpdateAndCrashLogTests : PhoneTest
{
    private const string StoreOpened = "opened https://play.google.com/store/apps/details?id=com.example.matrixongo";

    [Theory]
    [InlineData("false", "Update Available", "Update", "Later")]
    [InlineData("true", "Update Required", null, "Update")]
    public void ANewerVersionOffersTheUpdateAndUpdateOpensTheStore(string force, string title, string? accept, string cancel)
    {
        // The raw string uses $$ so the JSON braces stay literal, and {{force}} inserts true or
        // false unquoted.
        using var server = new LocalServer(200, $$"""{"LatestVersion": "1.2.0", "ForceUpdate": {{force}}}""");
        Start(server.Url);

        Assert.True(Phone.Settle(() => Phone.Alert != null, 5000));
        // With ForceUpdate true the alert has no accept button, and its only button, the cancel
        // one, is labelled Update, so tapping Update opens the store in both cases.
        Assert.Equal((title, accept, cancel), (Phone.Alert.Title, Phone.Alert.Accept, Phone.Alert.Cancel));
        Assert.Contains(StoreOpened, Run("tap Update"));
    }

    [Theory]
    [InlineData("""{"LatestVersion": "1.0.0", "ForceUpdate": true}""")]
    [InlineData("""{"LatestVersion": 1.2""")]
    public void AVersionThatIsNotNewerOrAMalformedReplyShowsNothing(string reply)
    {
        using var server = new LocalServer(200, reply);
        Start(server.Url);

        // Every request adds an entry to Cookies even without a Cookie header, so this waits until
        // the version check reaches the server, then settles again before checking that no alert
        // came.
        Phone.Settle(() => server.Cookies.Count > 0, 5000);
        Phone.Settle();
        Assert.Null(Phone.Alert);
    }

    [Fact]
    public void AFailedCookieRestoreOnStartIsLogged()
    {
        // Text that is not JSON in secure storage makes the cookie restore at start fail, and the
        // failure is written to crash_log.txt under the data folder.
        File.WriteAllText(Path.Combine(Folder, "secure_storage.json"), "not json");

        Start();

        Assert.Contains("Error restoring cookies", File.ReadAllText(Path.Combine(Folder, "data", "crash_log.txt")));
    }
}

public class DownloadTests : PhoneTest
{
    [Fact]
    public void APortalFileIsSavedUnderItsEncodedNameWithTheCookiesAndOpened()
    {
        using var server = new LocalServer(200, "%PDF-1.4");
        Start();

        // The cookie is set after opening the server's page, so it is filed under the server's
        // host and comes back in the file request's Cookie header. The filename* value is
        // percent-encoded UTF-8, which decodes to Business Canvas V1.pdf.
        var output = Run($"open {server.Url}", "cookie auth=xyz", $"download {server.Url}Download/GetFile?id=1 application/pdf attachment; filename*=UTF-8''Business%20Canvas%20V1.pdf");

        Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(Downloads, "Business Canvas V1.pdf")));
        Assert.Equal("auth=xyz", Assert.Single(server.Cookies));
        Assert.Contains("toast: Download Started..", output);
        Assert.Contains("notification: File Download: Business Canvas V1.pdf: Download complete", output);
        Assert.Contains("activity started: android.intent.action.VIEW content://downloads/all_downloads/1 (application/pdf) by viewer/application/pdf", output);
    }

    [Fact]
    public void APlainNameLosesItsPathAndANamelessFileGetsTheMimeTypesExtension()
    {
        using var server = new LocalServer(200, "data");
        Start();

        // The first name carries a folder part that is dropped. The second request has no
        // Content-Disposition, so its name is download_ plus digits with the .zip extension of
        // application/zip.
        var output = Run($"download {server.Url}download/1 application/pdf attachment; filename=\"reports/Q1 Report.pdf\"", $"download {server.Url}download/2 application/zip");

        Assert.True(File.Exists(Path.Combine(Downloads, "Q1 Report.pdf")));
        Assert.Matches(@"^download_\d+\.zip$", Path.GetFileName(Assert.Single(Directory.GetFiles(Downloads, "*.zip"))));
        Assert.Contains("toast: No app available to open this file", output);
    }

    [Fact]
    public void OtherUrlsAndTheDownloadsPageStartNothing()
    {
        using var server = new LocalServer(200, "data");
        Start();

        // Neither URL starts a download: files/report.pdf is outside the download path, and
        // Download/Downloads is the downloads page. An empty Cookies list means no request reached
        // the server at all.
        var output = Run($"download {server.Url}files/report.pdf application/pdf", $"download {server.Url}Download/Downloads application/pdf");

        Assert.Empty(server.Cookies);
        Assert.DoesNotContain("toast", output);
    }

    [Fact]
    public void AFailedFetchOpensNothing()
    {
        using var server = new LocalServer(404, "missing");
        Start();

        // A 404 reply makes the download end as unsuccessful, with no file kept and nothing
        // opened.
        var output = Run($"download {server.Url}Download/GetFile?id=9 application/pdf attachment; filename=\"gone.pdf\"");

        Assert.Contains("notification: File Download: gone.pdf: Download unsuccessful", output);
        Assert.DoesNotContain("activity started", output);
        Assert.False(File.Exists(Path.Combine(Downloads, "gone.pdf")));
    }
}
