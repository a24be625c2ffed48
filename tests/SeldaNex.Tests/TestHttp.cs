using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SeldaNex.Tests;

// A loopback HTTP server on a free port that answers each request with the text a handler returns.
internal sealed class TestHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    private TestHttp(Func<HttpListenerContext, string> handler)
    {
        // Port 0 makes the OS choose a free port; the probe is stopped so HttpListener can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener this throws, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                byte[] body = Encoding.UTF8.GetBytes(handler(ctx));
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });
    }

    public static TestHttp Serve(Func<HttpListenerContext, string> handler) => new(handler);
    public void Dispose() => _listener.Close();
}
