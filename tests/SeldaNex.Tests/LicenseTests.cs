/*
 * Checks LicenseService against LicenseServerStandIn, whose handler answers each request with
 * status revoked, and against a server already shut down. A static counter hooked once to
 * LicenseService.Changed lets each test compare how often Changed fired around its calls. StoreKey
 * writes or deletes the key file and reloads the service before each scenario.
 */
using SeldaNex.Stubs;

namespace SeldaNex.Tests;

public class LicenseTests
{
    private static int _changed;
    static LicenseTests() => LicenseService.Changed += () => Interlocked.Increment(ref _changed);

    private static void StoreKey(string key)
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaNex", "license.json");
        // Writing here must stay inside the test folders.
        Assert.StartsWith(TestFolders.Root, file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (key.Length > 0) File.WriteAllText(file, "{\"key\":\"" + key + "\"}"); else File.Delete(file);
        LicenseService.Load();
    }

    // The stored key is checked against the server, which refuses it; a refused activation of
    // another key keeps the stored key and its state.
    [Fact]
    public async Task Check_and_activation_are_refused_and_leave_the_program_unlicensed()
    {
        using var server = new LicenseServerStandIn();
        LicenseService.ServerUrl = server.Url;
        StoreKey("SNX-TEST-0001");
        int changed = _changed;

        var r = await LicenseService.CheckAsync();
        Assert.Equal(("revoked", false, false), (r.Status, r.Ok, LicenseService.IsLicensed));
        // The refused check fires Changed exactly once; the refused activation below leaves the
        // count and the stored key as they were.
        Assert.Equal(changed + 1, _changed);
        var a = await LicenseService.ActivateAsync("SNX-OTHER-0002");
        Assert.Equal(("revoked", "SNX-TEST-0001", changed + 1), (a.Status, LicenseService.StoredKey, _changed));
    }

    // An unreachable server gives an error result, not an exception, and changes nothing.
    [Fact]
    public async Task An_unreachable_server_gives_an_error_and_changes_nothing()
    {
        var server = new LicenseServerStandIn();
        LicenseService.ServerUrl = server.Url;
        // Disposing before use leaves the URL with nothing listening.
        server.Dispose();
        StoreKey("");
        int changed = _changed;
        var r = await LicenseService.ActivateAsync("SNX-TEST-0002");
        Assert.Equal(("error", false, "", changed), (r.Status, LicenseService.IsLicensed, LicenseService.StoredKey, _changed));
        Assert.NotEmpty(r.Message);
    }
}
