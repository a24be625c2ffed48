// Stand-in for the licence server (the vendor's server cannot be had): an HTTP listener on
// localhost (loopback) that answers every request of src/LicenseService.cs with "revoked". It
// never answers "ok", so nothing is ever licensed through it. Used by tests/SeldaNex.Tests and by
// Program.cs.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SeldaNex.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public int Requests;

    public LicenseServerStandIn(int port = 0)
    {
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        Url = $"http://localhost:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            Interlocked.Increment(ref Requests);
            var body = Encoding.UTF8.GetBytes("{\"status\":\"revoked\",\"message\":\"Server sostitutivo: nessuna licenza viene concessa.\",\"transfersLeft\":0}");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
