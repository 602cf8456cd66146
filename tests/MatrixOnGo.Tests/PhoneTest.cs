/*
 * PhoneTest runs the app in this process on the static Phone, in a per-process folder under the
 * temp path that each test deletes and recreates, and captures what the phone prints. LocalServer
 * gives tests a loopback HTTP endpoint whose requests they can inspect afterwards. Parallel test
 * runs are turned off because every test shares Phone, that folder and the environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using StandInPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatrixOnGo.Tests;

/// <summary>
/// Runs the app on the stand-in phone in this process, in one phone folder that each test empties
/// first, and drives it with the phone's commands.
/// </summary>
public abstract class PhoneTest : IDisposable
{
    protected const string Portal = "https://portal.example/internalweb";
    protected static readonly string Folder = Path.Combine(Path.GetTempPath(), $"matrixongo-tests-{Environment.ProcessId}");
    protected static readonly string Downloads = Path.Combine(Folder, "sdcard", "Download");
    private readonly StringWriter _output = new();
    private bool _running;

    protected PhoneTest()
    {
        // The phone's folder is taken from this variable, so it is set in each constructor, before
        // any Start.
        Environment.SetEnvironmentVariable("MATRIXONGO_PHONE_DIR", Folder);
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        Phone.Out = _output;
    }

    protected string Start(string? versionCheckUrl = null)
    {
        // preferences.json is written before Phone.Start so the app can read this version check
        // URL on launch.
        if (versionCheckUrl != null)
            File.WriteAllText(Path.Combine(Folder, "preferences.json"), $$"""{"VersionCheckUrl": "{{versionCheckUrl}}"}""");
        _output.GetStringBuilder().Clear();
        Phone.Start();
        _running = true;
        return _output.ToString();
    }

    protected string Run(params string[] commands)
    {
        _output.GetStringBuilder().Clear();
        foreach (var command in commands)
            _running &= Phone.Run(command);
        return _output.ToString();
    }

    public void Dispose()
    {
        if (_running)
            Run("quit");
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers every request with one status and body, and keeps
/// each request's Cookie header.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string?> _cookies = new();

    public LocalServer(int status, string body)
    {
        // Binding port 0 lets the system pick a free port, which is released again so the
        // HttpListener can claim it by prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The loop runs on a worker thread while tests read Cookies, so both sides lock
                // the list. A request with no Cookie header adds null, so the count equals the
                // number of requests.
                lock (_cookies)
                    _cookies.Add(context.Request.Headers["Cookie"]);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public List<string?> Cookies
    {
        get { lock (_cookies) return _cookies.ToList(); }
    }

    /// <summary>
    /// Closing the listener ends IsListening and makes the pending GetContextAsync fail, which
    /// stops the loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
