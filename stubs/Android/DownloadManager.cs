// Stand-in for Android's DownloadManager: each request's URL is fetched for real with HttpClient
// and the request's headers, saved where the request says under the phone's folder, and announced
// by the completed notification and the DOWNLOAD_COMPLETE broadcast; a failed fetch ends as a
// failed download. A finished file is handed to other apps by its content:// URI.
#nullable disable
using System.Collections.Concurrent;
using Android.Content;
using Android.Database;
using StandInPhone;

namespace Android.App;

public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

public class DownloadManager : Java.Lang.Object
{
    public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
    public const string ExtraDownloadId = "extra_download_id";
    public const string ColumnStatus = "status";
    public const string ColumnLocalUri = "local_uri";
    public const string ColumnMediaType = "media_type";
    private static readonly string[] Columns = [ColumnStatus, ColumnLocalUri, ColumnMediaType];
    private static readonly HttpClient Http = new();

    private readonly ConcurrentDictionary<long, object[]> _downloads = new();
    private long _lastId;

    internal static DownloadManager Instance { get; set; } = new();

    public long Enqueue(Request request)
    {
        long id = Interlocked.Increment(ref _lastId);
        // A new row starts as Running here, where Android's first status is Pending.
        var row = _downloads[id] = [(int)DownloadStatus.Running, null, request.MimeType];
        Phone.Track(FetchAsync(id, row, request));
        return id;
    }

    /// <summary>
    /// A content:// URI that a viewer may be granted to read, for a download that has succeeded;
    /// else null.
    /// </summary>
    public Android.Net.Uri GetUriForDownloadedFile(long id) =>
        _downloads.TryGetValue(id, out var row) && (int)row[0] == (int)DownloadStatus.Successful ? Android.Net.Uri.Parse($"content://downloads/all_downloads/{id}") : null;

    /// <summary>
    /// A query with no id filter gives no rows in this stub; Android's gives every download.
    /// </summary>
    public ICursor InvokeQuery(Query query) =>
        new Cursor(query.Ids.Where(_downloads.ContainsKey).Select(id => _downloads[id]).ToList());

    private static async Task FetchAsync(long id, object[] row, Request request)
    {
        var status = DownloadStatus.Failed;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, request.Uri.ToString());
            foreach (var (name, value) in request.Headers)
                message.Headers.TryAddWithoutValidation(name, value);
            using var response = await Http.SendAsync(message);
            response.EnsureSuccessStatusCode();
            // With no destination set, this throws ArgumentNullException after the fetch, so the
            // download ends as failed; Android saves such a download in its own cache.
            Directory.CreateDirectory(Path.GetDirectoryName(request.Destination));
            await File.WriteAllBytesAsync(request.Destination, await response.Content.ReadAsByteArrayAsync());
            row[1] = new System.Uri(request.Destination).AbsoluteUri;
            status = DownloadStatus.Successful;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or ArgumentException or UnauthorizedAccessException)
        {
            Phone.Print($"download {id} failed: {e.Message}");
        }
        row[0] = (int)status;
        if (request.Visibility is DownloadVisibility.VisibleNotifyCompleted or DownloadVisibility.VisibleNotifyOnlyCompletion)
            Phone.Print($"notification: {request.Title}: {request.Description}: {(status == DownloadStatus.Successful ? "Download complete" : "Download unsuccessful")}");
        Phone.Broadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, id));
    }

    public class Request(Android.Net.Uri uri) : Java.Lang.Object
    {
        internal Android.Net.Uri Uri => uri;
        internal string MimeType { get; private set; }
        internal string Title { get; private set; }
        internal string Description { get; private set; }
        internal string Destination { get; private set; }
        internal DownloadVisibility Visibility { get; private set; }
        internal List<(string Name, string Value)> Headers { get; } = new();

        public Request SetMimeType(string mimeType) => Set(() => MimeType = mimeType);
        public Request SetTitle(string title) => Set(() => Title = title);
        public Request SetDescription(string description) => Set(() => Description = description);
        public Request SetNotificationVisibility(DownloadVisibility visibility) => Set(() => Visibility = visibility);
        public Request AddRequestHeader(string header, string value) => Set(() => Headers.Add((header, value)));

        public Request SetDestinationInExternalPublicDir(string dirType, string subPath) =>
            Set(() => Destination = Path.Combine(Phone.Folder, "sdcard", dirType, subPath));

        /// <summary>
        /// The context is ignored here, and the path lacks the package name that Android's
        /// Android/data/&lt;package&gt;/files/ folder has.
        /// </summary>
        public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath) =>
            Set(() => Destination = Path.Combine(Phone.Folder, "sdcard", "Android", "data", "files", dirType, subPath));

        private Request Set(Action set)
        {
            set();
            return this;
        }
    }

    public class Query : Java.Lang.Object
    {
        internal long[] Ids { get; private set; } = [];

        public Query SetFilterById(params long[] ids)
        {
            Ids = ids;
            return this;
        }
    }

    private sealed class Cursor(List<object[]> rows) : ICursor
    {
        private int _position = -1;

        public bool MoveToFirst() => (_position = 0) < rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(Columns, columnName);
        public int GetInt(int columnIndex) => (int)rows[_position][columnIndex];
        public string GetString(int columnIndex) => rows[_position][columnIndex]?.ToString();
        public void Dispose() { }
    }
}
