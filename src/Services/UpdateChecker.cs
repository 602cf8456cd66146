/*
 * Compares the installed app version with a version published as JSON and, when the published one
 * is newer, shows an update dialog that can send the user to the store page. CheckForUpdateAsync
 * fetches and compares, ShowUpdateDialog moves to the main thread and picks a forced or optional
 * prompt, and OpenStoreAsync launches the store URL. Network, parsing and dialog failures are
 * swallowed, so a failed check has no visible effect.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MatrixOnGo.Services;

public class UpdateChecker
{
    private const string DefaultVersionCheckUrl = "https://mobileapp.example/matrixinternalweb/version.json";

    // Preferences key "VersionCheckUrl" points the check at another server.
    private static string VersionCheckUrl => Preferences.Get("VersionCheckUrl", DefaultVersionCheckUrl);

    /// <summary>
    /// A single shared HttpClient serves every check rather than one per call.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();

    public static async Task CheckForUpdateAsync()
    {
        try
        {
            var versionInfo = await httpClient.GetFromJsonAsync<VersionInfo>(VersionCheckUrl).ConfigureAwait(false);

            // Version.TryParse needs two to four numeric parts, so "2.1.0" parses, but
            // "2.1.0-beta" or an empty LatestVersion ends the check silently.
            if (versionInfo is null ||
                !Version.TryParse(AppInfo.Current.VersionString, out var currentVersion) ||
                !Version.TryParse(versionInfo.LatestVersion, out var latestVersion))
                return;

            // Version compares part by part as numbers, so 2.10.0 counts as newer than 2.9.5.
            if (latestVersion > currentVersion)
            {
                // Show dialog on main thread
                await ShowUpdateDialog(versionInfo.ForceUpdate);
            }
        }
        catch (Exception)
        {
        }
    }

    private static async Task ShowUpdateDialog(bool forceUpdate)
    {
        // Without a main page there is nowhere to show the alert, so nothing happens.
        if (Application.Current?.MainPage != null)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // A forced update offers only one button, and dismissing it always opens the
                // store.
                if (forceUpdate)
                {
                    // Force update - only show Update button
                    await Application.Current.MainPage.DisplayAlert(
                        "Update Required",
                        "A new version of the app is available. Please update to continue.",
                        "Update");

                    await OpenStoreAsync();
                }
                else
                {
                    // Optional update - show Update and Later buttons
                    bool update = await Application.Current.MainPage.DisplayAlert(
                        "Update Available",
                        "A new version of the app is available. Would you like to update now?",
                        "Update",
                        "Later");

                    if (update)
                    {
                        await OpenStoreAsync();
                    }
                }
            });
        }
    }

    private static async Task OpenStoreAsync()
    {
        await Launcher.OpenAsync("https://play.google.com/store/apps/details?id=com.example.matrixongo");
    }

    private class VersionInfo
    {
        public string LatestVersion { get; set; } = "";
        public bool ForceUpdate { get; set; }
    }
}
