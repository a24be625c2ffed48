// Stand-in for the licence server (the vendor's server cannot be had): a loopback HTTP server
// (the tests' TestHttp) that answers every request of src/LicenseService.cs with "revoked". It
// never answers "ok", so nothing is ever licensed through it. It serves tests/SeldaNex.Tests only,
// which point LicenseService.ServerUrl at it.
using SeldaNex.Tests;

namespace SeldaNex.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly TestHttp _http;
    public string Url => _http.Url;

    public LicenseServerStandIn() =>
        _http = TestHttp.Serve(_ => "{\"status\":\"revoked\",\"message\":\"Server sostitutivo: nessuna licenza viene concessa.\",\"transfersLeft\":0}");

    public void Dispose() => _http.Dispose();
}
