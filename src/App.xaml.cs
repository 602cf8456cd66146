/*
 * Builds the main page around the injected cookie service and sends unhandled exceptions to the
 * crash log. It also keeps persisted cookies in step with the app lifecycle: they are restored on
 * start and on resume and stored on sleep. Start also runs an update check. A start task's error
 * is logged by a continuation that runs only when that task faults. Both cookie helpers catch
 * their own exceptions and write them to the crash log.
 */
using MatrixOnGo.Services;
using Microsoft.Maui.Controls;

namespace MatrixOnGo;

public partial class App : Application
{
    private readonly IPersistentCookieService _cookieService;

    public App(IPersistentCookieService cookieService)
    {
        InitializeComponent();
        _cookieService = cookieService;
        MainPage = new MainPage(_cookieService);

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Exception objects that are not Exception instances are ignored and not logged.
        if (e.ExceptionObject is Exception exception)
        {
            LogCrash(exception);
        }
    }

    protected override void OnStart()
    {
        RestoreCookiesSafeAsync().ContinueWith(t =>
        {
            if (t.Exception != null)
                CrashLogger.WriteToLogFile("RestoreCookiesSafeAsync failed: " + t.Exception.Flatten().Message);
        }, TaskContinuationOptions.OnlyOnFaulted);

        // Flatten merges nested AggregateExceptions, and only the flattened aggregate's message is
        // written, not the full stack trace.
        UpdateChecker.CheckForUpdateAsync().ContinueWith(t =>
        {
            if (t.Exception != null)
                CrashLogger.WriteToLogFile("CheckForUpdateAsync failed: " + t.Exception.Flatten().Message);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }



    protected override void OnSleep()
    {
        SaveCookiesSafeAsync();
    }

    protected override void OnResume()
    {
        RestoreCookiesSafeAsync();
    }

    private async Task SaveCookiesSafeAsync()
    {
        try
        {
            await _cookieService.StoreAllCookiesAsync("https://portal.example/internalweb");
        }
        catch (Exception ex)
        {
            CrashLogger.WriteToLogFile($"Error saving cookies: {ex}");
        }
    }

    private async Task RestoreCookiesSafeAsync()
    {
        try
        {
            await _cookieService.RestoreAllCookiesAsync("https://portal.example/internalweb");
        }
        catch (Exception ex)
        {
            CrashLogger.WriteToLogFile($"Error restoring cookies: {ex}");
        }
    }

    private void LogCrash(Exception exception)
    {
        // DateTime.Now gives local time. The entry already ends with a blank line, and
        // WriteToLogFile appends two more newlines.
        var crashMessage = $"Date: {DateTime.Now}\n" +
                           $"Exception: {exception}\n\n";

        CrashLogger.WriteToLogFile(crashMessage);
    }
}
