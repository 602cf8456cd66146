/*
 * Saves the WebView's cookie string for a domain in SecureStorage and writes it back into the
 * CookieManager later, so a session can outlast an app restart. It can also wipe both the live
 * cookies and everything in SecureStorage. Store and restore must get the same domain string,
 * since it forms the storage key cookies_{domain}.
 */
using System;
using System.Threading.Tasks;
using Android.Webkit;
using MatrixOnGo.Services;
using Microsoft.Maui.Storage;
using static System.Console;

namespace MatrixOnGo.Platforms.Android.Services
{
    public class PersistentCookieService : IPersistentCookieService
    {
        /// <summary>
        /// Failures of the cookie read or of SecureStorage are swallowed, and an empty cookie
        /// string leaves any earlier saved value in place.
        /// </summary>
        public async Task StoreAllCookiesAsync(string domain)
        {
            try
            {
                var cookieManager = CookieManager.Instance;
                if (cookieManager != null)
                {
                    // Get all cookies for the domain
                    var cookies = cookieManager.GetCookie(domain);
                    if (!string.IsNullOrEmpty(cookies))
                    {
                        // Store in SecureStorage for persistence across app sessions
                        await SecureStorage.SetAsync($"cookies_{domain}", cookies);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike StoreAllCookiesAsync, this method has no catch, so SecureStorage errors reach the
        /// caller.
        /// </summary>
        public async Task RestoreAllCookiesAsync(string domain)
        {
            var cookieManager = CookieManager.Instance;

            var savedCookies = await SecureStorage.GetAsync($"cookies_{domain}");
            if (!string.IsNullOrEmpty(savedCookies))
            {
                // Restore cookies
                var cookieArray = savedCookies.Split(';');
                if (cookieManager != null)
                {
                    // The saved value is the semicolon-joined name=value list that GetCookie
                    // returns, so each pair is set back one at a time; no expiry was stored, so
                    // the restored cookies are session cookies.
                    foreach (var cookie in cookieArray)
                    {
                        cookieManager.SetCookie(domain, cookie.Trim());
                    }

                    // Flush writes the restored cookies to persistent storage right away.
                    cookieManager.Flush();
                }
            }
        }

        /// <summary>
        /// Clears the live WebView cookies first, then removes every SecureStorage entry, not only
        /// the cookie keys; the catch rethrows, so errors reach the caller unchanged.
        /// </summary>
        public async Task ClearAllPersistentCookiesAsync()
        {
            try
            {
                await ClearAllCookiesAndroidAsync();


                // Also clear stored cookies
                SecureStorage.Default.RemoveAll();

            }
            catch (Exception)
            {
                throw;
            }
        }

        private Task ClearAllCookiesAndroidAsync()
        {

            var cookieManager = CookieManager.Instance;
            if (cookieManager != null)
            {
                // Clear all cookies - RemoveAllCookies expects a callback
                cookieManager.RemoveAllCookies(new ValueCallback());

                // Also clear session cookies
                cookieManager.RemoveSessionCookies(new ValueCallback());

                // Flush to save changes
                cookieManager.Flush();
            }

            // The task completes at once; the removals finish later and report through
            // ValueCallback.
            return Task.CompletedTask;
        }


    }

    // Simple callback implementation for cookie operations
    internal class ValueCallback : Java.Lang.Object, IValueCallback
    {

        /// <summary>
        /// Logs whatever the cookie removal reports, a Boolean for these calls, to the console.
        /// </summary>
        public void OnReceiveValue(Java.Lang.Object? value)
        {
            WriteLine($"Callback received: {value?.ToString() ?? "null"}");
        }
    }
}
