/*
 * Runs an in-process HttpListener on a free loopback port that answers each request with the JSON
 * literal null and records each request path in Paths, so a test can point the CLI at it and check
 * both its handling of a null body and the URL it called.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelsaTo.Cli.Tests;

/// <summary>
/// A server that answers every request with 200 and the JSON body <c>null</c>, and keeps each
/// request's path.
/// </summary>
public sealed class NullJsonServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public NullJsonServer()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can claim that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The accept loop runs in the background until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Paths.Enqueue(context.Request.Url!.AbsolutePath);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("null"));
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public ConcurrentQueue<string> Paths { get; } = new();

    public void Dispose() => _listener.Close();
}
