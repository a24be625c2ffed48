/*
 * Holds the saved data of a playlist project and of the live session, and keeps a recovery copy of
 * both under the user's application-data folder. SessionRecovery writes each file through
 * WriteAtomic and reads the state back as a SessionState. It returns the project only as raw text
 * and leaves parsing to the caller. A missing state file, or one that fails to parse, gives null
 * instead of an exception.
 */
namespace SeldaNex;

// Progetto playlist (.vplay), usato anche come copia della sessione in corso.
public sealed class PlaylistProject
{
    public string Name { get; set; } = "";
    public List<MediaItem> Playlist { get; set; } = [];
    public TitlePreset? Title { get; set; }
    public TitlePreset? RssTitle { get; set; }
    public LogoPreset? Logo { get; set; }
    public RssProfile? Rss { get; set; }
    public List<CgListItem>? CgFiles { get; set; }
    public List<string>? StudioRefs { get; set; }
    public bool PlaylistLoop { get; set; }
    public bool OnAirClockVisible { get; set; }
    public string OnAirClockColor { get; set; } = "#FFFFFF";
    public double OnAirClockSize { get; set; } = 48;
    public bool OnAirClock24Hour { get; set; } = true;
    public double OnAirClockX { get; set; } = 0.50;
    public double OnAirClockY { get; set; } = 0.08;
    public string OutputResolution { get; set; } = "";
    public int OutputScreenIndex { get; set; }
    public string? AudioDeviceId { get; set; }
    public string? AudioDeviceName { get; set; }
    public string? PreviewAudioDeviceId { get; set; }
    public string? PreviewAudioDeviceName { get; set; }
    public double ProgramVolume { get; set; } = 1;
    public double PreviewVolume { get; set; } = 1;
}

public sealed class SessionState
{
    /// <summary>
    /// Starts at -1, below any valid list index, so a default state points at no playlist item.
    /// </summary>
    public int ProgramIndex { get; set; } = -1;
    public bool OnAir { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime SavedUtc { get; set; }
    public bool WasResume { get; set; }
    public double PositionSeconds { get; set; }
    public int Slide { get; set; }
    public List<string> StudioOnAir { get; set; } = [];
}

// Copia della sessione in corso accanto a settings.json, per riprendere dopo un crash o un riavvio.
public static class SessionRecovery
{
    /// <summary>
    /// Both recovery files sit in a SeldaNex folder under the roaming application-data directory.
    /// The paths are rebuilt on every access.
    /// </summary>
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaNex");
    public static string ProjectPath => Path.Combine(Dir, "session.vplay");
    private static string StatePath => Path.Combine(Dir, "session.state.json");

    // Scrive un file temporaneo e poi lo sostituisce: un crash a metà non lascia un file troncato.
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        // The overwrite flag lets the move replace an existing file. If the process dies before
        // this line, only the .tmp file is incomplete and the previous file is untouched.
        File.Move(tmp, path, true);
    }

    public static void SaveState(SessionState state) => WriteAtomic(StatePath, System.Text.Json.JsonSerializer.Serialize(state));

    public static SessionState? LoadState()
    {
        // Read and parse failures are logged as a warning and turned into null, so a caller treats
        // a corrupt file the same as an absent one.
        try { return File.Exists(StatePath) ? System.Text.Json.JsonSerializer.Deserialize<SessionState>(File.ReadAllText(StatePath)) : null; }
        catch (Exception ex) { RegiaLogger.Warn("Stato sessione illeggibile: " + ex.Message); return null; }
    }

    public static string? ReadProject() => File.Exists(ProjectPath) ? File.ReadAllText(ProjectPath) : null;
}
