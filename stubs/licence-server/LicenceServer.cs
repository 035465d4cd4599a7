// Stands in for the licence server, which cannot be had here; it always refuses.
// It listens on loopback only and answers the paths LicenseService and UserManagementService call
// with the envelope they read, {"success": false, "data": null, "message": "..."}: never any
// licence data, never a session token. Known paths answer 200, so the callers surface the message;
// a known path with the wrong method answers 405 and an unknown path 404, in the same envelope.

using System.Net;
using System.Text;
using System.Text.Json;

namespace GSTCompliance.Stubs.LicenceServer;

/// <summary>
/// An in-process licence server stand-in. Start it with <see cref="Start"/>; dispose or
/// <see cref="Stop"/> it to close the listener.
/// </summary>
public sealed class LicenceServerStandIn : IDisposable
{
    private const string Prefix = "Licence server stand-in: ";

    private static readonly Dictionary<string, (string[] Methods, string Message)> Routes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/api/desktop/license/activate/"] = (["POST"], "activation refused."),
        ["/api/desktop/auth/setup-status/"] = (["GET"], "setup is not available; no licence can be confirmed."),
        ["/api/desktop/auth/initial-admin/"] = (["POST"], "initial administrator setup refused."),
        ["/api/desktop/auth/login/"] = (["POST"], "login refused."),
        ["/api/desktop/auth/users/"] = (["GET", "POST"], "user management refused."),
        ["/api/desktop/auth/sessions/end/"] = (["POST"], "no session to end.")
    };

    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    private LicenceServerStandIn(int port)
    {
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>
    /// The address to put in settings.json "LicenseApiBaseUrl", e.g. http://127.0.0.1:5099/.
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// Starts listening on http://127.0.0.1:{port}/ and returns the running server.
    /// </summary>
    public static LicenceServerStandIn Start(int port) => new(port);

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
                Respond(context);
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                // The client went away; nothing to answer.
            }
        }
    }

    private static void Respond(HttpListenerContext context)
    {
        var request = context.Request;
        var rawPath = request.Url?.AbsolutePath ?? "/";
        var path = rawPath.TrimEnd('/') + "/";
        int status;
        string message;
        if (!Routes.TryGetValue(path, out var route))
        {
            (status, message) = (404, Prefix + $"no such path {rawPath}.");
        }
        else if (!route.Methods.Contains(request.HttpMethod, StringComparer.OrdinalIgnoreCase))
        {
            (status, message) = (405, Prefix + $"{request.HttpMethod} is not accepted on {path}.");
        }
        else
        {
            (status, message) = (200, Prefix + route.Message);
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(new { success = false, data = (object?)null, message });
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}

public static class Program
{
    /// <summary>
    /// Runs until killed. Port from the first argument, else LICENCE_SERVER_PORT, else 5099.
    /// </summary>
    public static void Main(string[] args)
    {
        var portText = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LICENCE_SERVER_PORT") ?? "5099";
        using var server = LicenceServerStandIn.Start(int.Parse(portText));
        Console.WriteLine($"Licence server stand-in (always refuses) listening on {server.BaseAddress}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
    }
}
