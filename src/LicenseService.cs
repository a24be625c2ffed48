using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldaNex;

/// <summary>
/// Client of the licence server. Each call POSTs {"action":"check"|"activate"|"transfer","key","machine"}
/// and reads back {"status","message","transfersLeft","daysLeft"}. Only a server "ok" makes the program
/// licensed; the key is kept in license.json beside settings.json, the licensed state never is.
/// </summary>
public static class LicenseService
{
    // Only the tests (InternalsVisibleTo) point it at the licence-server stand-in.
    internal static string ServerUrl { get; set; } = CompanyInfo.Website + "/licenza/api";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static event Action? Changed;
    public static string StoredKey { get; private set; } = "";
    public static bool IsLicensed { get; private set; }
    public static int? DaysLeft { get; private set; }

    private static string StateFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaNex", "license.json");

    /// <summary>Codice PC: derived from the computer name, so it stays the same across installs.</summary>
    public static string MachineCode { get; } = string.Join("-", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..16].Chunk(4).Select(c => new string(c)));

    public static void Load()
    {
        try { StoredKey = File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json)?.Key ?? "" : ""; }
        catch (Exception ex) { RegiaLogger.Warn("Licenza: stato non leggibile: " + ex.Message); }
    }

    public static Task<LicenseResult> CheckAsync() => CallAsync("check", StoredKey);
    public static Task<LicenseResult> ActivateAsync(string key) => CallAsync("activate", key);
    public static Task<LicenseResult> TransferAsync(string key) => CallAsync("transfer", key);

    private static async Task<LicenseResult> CallAsync(string action, string key)
    {
        Reply? reply;
        try
        {
            using var resp = await Http.PostAsJsonAsync(ServerUrl, new { action, key, machine = MachineCode }, Json);
            reply = await resp.Content.ReadFromJsonAsync<Reply>(Json);
        }
        catch (Exception ex) { return new LicenseResult { Message = ex.Message }; }
        var r = new LicenseResult { Status = reply?.Status ?? "error", Message = reply?.Message ?? "", TransfersLeft = reply?.TransfersLeft ?? 0 };
        // An unreadable answer, or a refusal of a key other than the stored one, changes nothing.
        if (r.Status == "error" || (!r.Ok && key != StoredKey)) return r;
        IsLicensed = r.Ok;
        DaysLeft = r.Ok ? reply!.DaysLeft : null;
        if (r.Ok && key != StoredKey)
        {
            StoredKey = key;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
                File.WriteAllText(StateFile, JsonSerializer.Serialize(new State(key), Json));
            }
            catch (Exception ex) { RegiaLogger.Warn("Licenza: stato non salvato: " + ex.Message); }
        }
        Changed?.Invoke();
        return r;
    }

    private sealed record State(string Key);
    private sealed record Reply(string? Status, string? Message, int TransfersLeft, int? DaysLeft);
}
