using System.Runtime.CompilerServices;

namespace SeldaNex.Tests;

/// <summary>
/// Before any test runs, points the user's folders (HOME, XDG config/data, APPDATA, LOCALAPPDATA,
/// Documents) at a fresh temp folder, so no test touches the real ones.
/// </summary>
internal static class TestFolders
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "SeldaNex.Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        string config = Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName;
        string data = Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName;
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        foreach (var (name, value) in new[] { ("HOME", Root), ("USERPROFILE", Root), ("XDG_CONFIG_HOME", config),
                     ("APPDATA", config), ("XDG_DATA_HOME", data), ("LOCALAPPDATA", data) })
            Environment.SetEnvironmentVariable(name, value);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Root, "t" + Guid.NewGuid().ToString("N"))).FullName;
}
