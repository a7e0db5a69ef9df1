/*
 * Runs a local HTTP endpoint for tests. The constructor picks a free port, starts the listener and
 * loops on a background task, recording each request body and answering with the status it was
 * given until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace Nebula.Tests;

/// <summary>An HttpListener on a free 127.0.0.1 port that answers every request with one status and keeps the bodies.</summary>
public sealed class TestRelay : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Bodies { get; } = new();
    public string Url { get; }

    public TestRelay(int status = 204)
    {
        // Binding a TcpListener to port 0 gets a free port from the system, which is released
        // again before HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/feedback/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContextAsync throw, which ends this loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream)) lock (Bodies) Bodies.Add(reader.ReadToEnd());
                ctx.Response.StatusCode = status;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
