// Stands in for the vendor's download site (the update manifest, update.json, and the installer it
// names), which cannot be had here. It serves the files of one folder on loopback with GET: the
// request path is a file name in that folder; anything else answers 404.

using System.Net;

namespace GSTCompliance.Stubs.UpdateServer;

/// <summary>
/// A static-file server on http://127.0.0.1:{port}/ over one folder. Start it with
/// <see cref="Start"/>; dispose or <see cref="Stop"/> it to close the listener.
/// </summary>
public sealed class UpdateServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly Task _loop;

    private UpdateServerStandIn(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>
    /// The address of the folder, e.g. http://127.0.0.1:5098/; settings.json "UpdateManifestUrl"
    /// is this plus the manifest's file name.
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// Starts serving the files of <paramref name="folder"/> on http://127.0.0.1:{port}/.
    /// </summary>
    public static UpdateServerStandIn Start(string folder, int port) => new(folder, port);

    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // The loop ends with the listener; its exit exception is not interesting.
        }
    }

    public void Dispose() => Stop();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            try
            {
                await RespondAsync(context).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                // The client went away; nothing to answer.
            }
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var name = Uri.UnescapeDataString(context.Request.Url?.AbsolutePath ?? "/").Trim('/');
        var path = Path.Combine(_folder, name);
        var found = context.Request.HttpMethod == "GET" && name.Length > 0 &&
                    name.IndexOfAny(['/', '\\']) < 0 && name != ".." && File.Exists(path);
        context.Response.StatusCode = found ? 200 : 404;
        if (found)
        {
            var body = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            context.Response.ContentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? "application/json"
                : "application/octet-stream";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        }

        context.Response.Close();
    }
}

public static class Program
{
    /// <summary>
    /// Runs until killed: serves the folder in the first argument (else the current folder) on the
    /// port in the second (else UPDATE_SERVER_PORT, else 5098).
    /// </summary>
    public static void Main(string[] args)
    {
        var folder = args.ElementAtOrDefault(0) ?? Directory.GetCurrentDirectory();
        var portText = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("UPDATE_SERVER_PORT") ?? "5098";
        using var server = UpdateServerStandIn.Start(folder, int.Parse(portText));
        Console.WriteLine($"Update server stand-in serving {Path.GetFullPath(folder)} on {server.BaseAddress}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
    }
}
