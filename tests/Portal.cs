using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AAEmuLauncher.Tests;

/// <summary>
/// The portal's web API, played by an HttpListener on 127.0.0.1. It serves Files by path and
/// query, or hands every request to Handle when that is set.
/// </summary>
sealed class Portal : IDisposable
{
    readonly HttpListener _listener = new();

    public Uri Address { get; } = new($"http://127.0.0.1:{FreePort()}/");
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    /// <summary>Every request's path and query, in the order they came.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>How long each reply waits before it is sent.</summary>
    public TimeSpan Delay { get; set; }
    /// <summary>Answers every request in place of Files; Serve hands one back to them.</summary>
    public Func<HttpListenerContext, Task>? Handle { get; set; }

    public Portal(Func<HttpListenerContext, Task>? handle = null)
    {
        Handle = handle;
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                Requests.Enqueue(ctx.Request.Url!.PathAndQuery);
                await Task.Delay(Delay);
                try
                {
                    await (Handle?.Invoke(ctx) ?? Serve(ctx));
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
            });
        }
    }

    public Task Serve(HttpListenerContext ctx) =>
        Files.TryGetValue(ctx.Request.Url!.PathAndQuery, out var body)
            ? Send(ctx.Response, 200, body)
            : Send(ctx.Response, 404, "");

    public static async Task Send(HttpListenerResponse response, int status, byte[] body)
    {
        response.StatusCode = status;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public static Task Send(HttpListenerResponse response, int status, string body) =>
        Send(response, status, Encoding.UTF8.GetBytes(body));

    /// <summary>A port that nothing listens on a moment later.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
