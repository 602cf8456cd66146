/*
 * Customizes the Android WebView so that file links opened in the page go to the system
 * DownloadManager, and each finished download is opened in a viewer app. ConnectHandler installs
 * an error-reporting client, turns on cookies and attaches a download listener. The listener
 * filters URLs, copies the WebView's cookies for the URL into the download request, takes the file
 * name from Content-Disposition or generates one, and enqueues the request.
 * DownloadCompleteReceiver gets the download-complete broadcast, looks the download up by its id
 * and, if it succeeded, asks another app to view it. The shared CookieManager carries the page
 * session over to the download.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Application = Android.App.Application;
using DownloadManager = Android.App.DownloadManager;
namespace MatrixOnGo.Platforms.Android.Handlers
{
    /// <summary>
    /// Handler used in place of the stock WebViewHandler; all of its work happens once, when the
    /// native WebView is attached.
    /// </summary>
    public class AndroidWebViewHandler : WebViewHandler
    {
        protected override void ConnectHandler(global::Android.Webkit.WebView platformView)
        {
            // Base setup runs first. The WebView holds one client and one download listener, so
            // the ones set after this call are the ones left in place.
            base.ConnectHandler(platformView);
            platformView.SetWebViewClient(new MatrixOnGo.Platforms.Android.WebClients.ErrorReportingWebViewClient(this));

            // Enable cookies
            var cookieManager = CookieManager.Instance;
            if (cookieManager != null)
            {
                cookieManager.SetAcceptCookie(true);
                // Third-party cookie acceptance is set per WebView, so the call needs the view
                // itself.
                cookieManager.SetAcceptThirdPartyCookies(platformView, true);
            }

            // Enable file access for downloads
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.UpsideDownCake)
            {
                // These settings are applied only on API 34 and above; lower versions keep the
                // WebView defaults for file access, content access and DOM storage.
                platformView.Settings.AllowContentAccess = true;
                platformView.Settings.AllowFileAccess = true;
                platformView.Settings.DomStorageEnabled = true;
#pragma warning disable CA1416
                // With multiple windows off, a link that asks for a new window loads in this same
                // view.
                platformView.Settings.SetSupportMultipleWindows(false);
#pragma warning restore CA1416
            }

            // Flush cookies
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop && cookieManager != null)
            {
                // Flush writes the cookie state held in memory to persistent storage; the null
                // check is repeated because CookieManager.Instance can be null.
                cookieManager.Flush();
            }

            // Set content type handling
#pragma warning disable CA1416
            if (platformView.Context != null)
            {
                // The listener keeps the view's context and later uses it for toasts, the
                // app-specific Downloads folder and the DownloadManager service.
                platformView.SetDownloadListener(new AndroidDownloadListener(platformView.Context));
            }
#pragma warning restore CA1416
        }
    }

    /// <summary>
    /// Receives the WebView's download callbacks; it holds only the context and keeps no state
    /// between downloads.
    /// </summary>
    public class AndroidDownloadListener : Java.Lang.Object, global::Android.Webkit.IDownloadListener
    {
        private readonly Context _context;

        public AndroidDownloadListener(Context context)
        {
            _context = context;
        }

        /// <summary>
        /// Called by the WebView when a navigation resolves to a file rather than a page. The URL
        /// is lower-cased before matching, so .../Download/File/7 is enqueued while
        /// .../download/downloads is ignored, and a URL with no /download/ segment does nothing.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    return;

                string lowerUrl = url.ToLowerInvariant();
                bool isMvcDownloadUrl =
                    lowerUrl.Contains("/download/") &&                 // Normal MVC file route
                    !lowerUrl.Contains("/download/downloads");         // Exclude Downloads page

                // Cookies are read for this exact URL because the DownloadManager makes its own
                // request outside the WebView and only gets the session through the header added
                // later.
                if (isMvcDownloadUrl)
                {
                    // Get cookies for authentication
                    var cookies = CookieManager.Instance?.GetCookie(url);

                    // Handle MVC file download
                    HandleMvcFileDownload(url, contentDisposition, mimetype, cookies);
                    Toast.MakeText(_context, "Download Started..", ToastLength.Long)?.Show();

                }
            }
            catch (Exception ex)
            {
                // Any exception from the URL checks, the cookie lookup, or building and enqueueing
                // the request ends here as a toast, so nothing is thrown back into the WebView
                // callback.
                Toast.MakeText(_context, $"Download failed: {ex.Message}", ToastLength.Long)?.Show();
            }
        }

        /// <summary>
        /// Builds one DownloadManager request and enqueues it; the system then downloads in the
        /// background and broadcasts completion, which DownloadCompleteReceiver handles.
        /// </summary>
        private void HandleMvcFileDownload(string url, string contentDisposition, string mimeType, string? cookies)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            var request = new DownloadManager.Request(global::Android.Net.Uri.Parse(url));

            // A name from the header wins. Otherwise a name like download_<ticks>.pdf is built
            // from the current tick count and an extension mapped from the MIME type, with a null
            // type mapped from an empty string to .bin.
            string fileName = GetFileNameFromDisposition(contentDisposition)
                              ?? $"download_{DateTime.Now.Ticks}{GetFileExtension(mimeType ?? "")}";

            request.SetMimeType(mimeType);
            request.SetTitle("File Download");
            request.SetDescription(fileName);
            // The notification stays visible after the download completes, so the user can tap it
            // later.
            request.SetNotificationVisibility(global::Android.App.DownloadVisibility.VisibleNotifyCompleted);

            // Android 10+ Scoped Storage support
            if (OperatingSystem.IsAndroidVersionAtLeast(29))
            {
                // From API 29 the file goes into the app's own external Downloads folder, which
                // needs no storage permission; earlier versions write to the shared public
                // Downloads folder.
                request.SetDestinationInExternalFilesDir(
                    _context, global::Android.OS.Environment.DirectoryDownloads, fileName);
            }
            else
            {
                request.SetDestinationInExternalPublicDir(
                    global::Android.OS.Environment.DirectoryDownloads, fileName);
            }

            // The WebView session cookies travel with the request; when there are none, no Cookie
            // header is sent.
            if (!string.IsNullOrEmpty(cookies))
            {
                request.AddRequestHeader("Cookie", cookies);
            }

            // If the service lookup yields no DownloadManager, the request is dropped and the user
            // is told by a toast.
            if (_context.GetSystemService(Context.DownloadService) is DownloadManager manager)
            {
                manager.Enqueue(request);
            }
            else
            {
                Toast.MakeText(_context, "DownloadManager not available", ToastLength.Long)?.Show();
            }
        }

        /// <summary>
        /// Pulls a file name out of a Content-Disposition value, trying the encoded filename* form
        /// before plain filename=, and cuts it down to its last path segment. It returns null for
        /// empty input, no match or any parsing error, which sends the caller to its generated
        /// name.
        /// </summary>
        private string? GetFileNameFromDisposition(string? contentDisposition)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(contentDisposition))
                    return null;

                // Outer whitespace and surrounding quotes are removed first, so the index lookups
                // below work on the bare parameter list.
                contentDisposition = contentDisposition.Trim().Trim('"');

                // Case 1: RFC5987 encoded UTF-8 filename*="filename*=UTF-8''Business%20Canvas%20V1.pdf"
                int starIndex = contentDisposition.IndexOf("filename*=", StringComparison.OrdinalIgnoreCase);
                // For attachment; filename*=UTF-8''My%20File.pdf, the text after the two
                // apostrophes is My%20File.pdf, which unescapes to My File.pdf.
                if (starIndex >= 0)
                {
                    int start = starIndex + "filename*=".Length;
                    int apostropheIndex = contentDisposition.IndexOf("''", start);
                    // Without the two apostrophes that separate the charset from the value,
                    // parsing falls through to the filename= case; "filename*=" does not contain
                    // "filename=", so that case matches only a plain parameter.
                    if (apostropheIndex >= 0)
                    {
                        // Split drops any later parameters after a semicolon.
                        string encoded = contentDisposition.Substring(apostropheIndex + 2).Split(';')[0].Trim();
                        return GetLastPathSegment(Uri.UnescapeDataString(encoded));
                    }
                }

                // Case 2: Standard filename="Startup Industries Policy 2021-2025.pdf"
                int idx = contentDisposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // For filename="Report 1.pdf"; size=5, start moves past the opening quote and
                    // end stops at the closing quote, giving Report 1.pdf; an unquoted value runs
                    // to the first semicolon.
                    int start = idx + "filename=".Length;

                    // Skip an opening quote
                    if (start < contentDisposition.Length && contentDisposition[start] == '"')
                        start++;

                    // Stop at semicolon or quote
                    int end = contentDisposition.IndexOfAny(new[] { ';', '"' }, start);
                    // With no terminator, the name runs to the end of the header.
                    if (end < 0) end = contentDisposition.Length;

                    // Safe substring
                    string raw = contentDisposition.Substring(start, end - start);

                    // Remove stray quotes and whitespace
                    return GetLastPathSegment(raw.Trim().Trim('"', '\''));
                }

                return null;
            }
            catch (Exception ex)
            {
                // Errors are logged to the console and treated as no name, so a malformed header
                // does not stop the download.
                System.Console.WriteLine("Error parsing Content-Disposition: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps only the text after the last slash or backslash, so ../../x.pdf becomes x.pdf; an
        /// empty result, "." or ".." counts as no name and gives null.
        /// </summary>
        private static string? GetLastPathSegment(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            // LastIndexOfAny returns -1 when there is no separator, so adding 1 starts at 0 and
            // the whole name is kept.
            string segment = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1).Trim();
            return segment.Length == 0 || segment == "." || segment == ".." ? null : segment;
        }



        /// <summary>
        /// Exact, case-sensitive match on three MIME types; anything else, including an empty
        /// string, gets .bin.
        /// </summary>
        private string GetFileExtension(string mimeType)
        {
            return mimeType switch
            {
                "application/pdf" => ".pdf",
                "application/zip" => ".zip",
                "application/vnd.ms-excel" => ".xls",
                _ => ".bin"
            };
        }

        /// <summary>
        /// Tries a regex on Content-Disposition, then the URL's last path segment, then a
        /// download_yyyyMMdd_HHmmss name built from local time.
        /// </summary>
        private string GetFileNameFromUrl(string url, string contentDisposition)
        {
            try
            {
                // Try content-disposition header first
                if (!string.IsNullOrEmpty(contentDisposition))
                {
                    var match = System.Text.RegularExpressions.Regex.Match(contentDisposition, @"filename=""?(.+)""?$");
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }

                // Fall back to URL parsing
                var uri = global::Android.Net.Uri.Parse(url);
                if (uri != null)
                {
                    var lastPathSegment = uri.LastPathSegment;
                    if (!string.IsNullOrEmpty(lastPathSegment))
                    {
                        return lastPathSegment;
                    }
                }

                // Generate a unique filename
                return "download_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
            catch
            {
                // Any exception falls back to the same timestamped name, so the method never
                // returns null.
                return "download_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
        }
    }

    /// <summary>
    /// Declared in the manifest through these attributes and filtered to the download-complete
    /// broadcast.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { DownloadManager.ActionDownloadComplete })]
    public class DownloadCompleteReceiver : BroadcastReceiver
    {
        // The broadcast carries only a download id. The receiver queries DownloadManager by that
        // id and goes on only for a successful download that has local URI and media type columns;
        // every failed check returns without a message.
        public override void OnReceive(Context? context, Intent? intent)
        {
            if (intent?.Action != DownloadManager.ActionDownloadComplete || context == null)
                return;

            // -1 is the fallback when the extra is missing, so it marks a broadcast without an id.
            long downloadId = intent.GetLongExtra(DownloadManager.ExtraDownloadId, -1);
            if (downloadId == -1) return;

            var manager = context.GetSystemService(Context.DownloadService) as DownloadManager;
            if (manager == null) return;

            var query = new DownloadManager.Query();
            query.SetFilterById(downloadId);

            // The using declaration disposes the cursor when the method returns, on every return
            // path.
            using var cursor = manager.InvokeQuery(query);
            // MoveToFirst fails when no row matches the id, for example when the download was
            // removed before the broadcast was handled.
            if (cursor == null || !cursor.MoveToFirst())
                return;

            int statusIndex = cursor.GetColumnIndex(DownloadManager.ColumnStatus);
            if (statusIndex == -1)
                return;

            var status = cursor.GetInt(statusIndex);

            // Failed, paused, pending and running downloads are all ignored.
            if (status != (int)DownloadStatus.Successful)
                return;

            int fileUriIndex = cursor.GetColumnIndex(DownloadManager.ColumnLocalUri);
            int mimeTypeIndex = cursor.GetColumnIndex(DownloadManager.ColumnMediaType);

            if (fileUriIndex == -1 || mimeTypeIndex == -1)
                return;

            var fileUriString = cursor.GetString(fileUriIndex);
            var mimeType = cursor.GetString(mimeTypeIndex);

            if (!string.IsNullOrEmpty(fileUriString))
            {
                // A file:// URI may not be passed to another app, so the viewer gets the
                // download's content:// URI.
                var fileUri = manager.GetUriForDownloadedFile(downloadId);
                if (fileUri != null)
                {
                    OpenDownloadedFile(context, fileUri, mimeType ?? "*/*");
                }
            }
        }

        private void OpenDownloadedFile(Context context, global::Android.Net.Uri fileUri, string mimeType)
        {
            try
            {
                // GrantReadUriPermission lets the viewer read the content URI, and NewTask is
                // required because a receiver's context is not an activity.
                var openIntent = new Intent(Intent.ActionView)
                    .SetDataAndType(fileUri, mimeType)
                    .AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);

                var packageManager = context.PackageManager;
                // ResolveActivity checks that some app accepts the intent before it is started,
                // since StartActivity with no match throws.
                if (packageManager != null && openIntent.ResolveActivity(packageManager) != null)
                {
                    context.StartActivity(openIntent);
                }
                else
                {
                    // Fallback: generic viewing if no app understands MIME type.
                    openIntent.SetDataAndType(fileUri, "*/*");
                    if (packageManager != null)
                    {
                        if (openIntent.ResolveActivity(packageManager) != null)
                        {
                            context.StartActivity(openIntent);
                        }
                        else
                        {
                            Toast.MakeText(context, "No app available to open this file", ToastLength.Long)?.Show();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Toast.MakeText(context, $"Error opening file: {ex.Message}", ToastLength.Long)?.Show();
            }
        }
    }
}
