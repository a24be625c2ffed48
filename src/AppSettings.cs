namespace SeldaNex;

// Impostazioni del programma: %APPDATA%\SeldaNex\settings.json (lette e salvate da MainWindow).
public sealed class AppSettings
{
    // Le stesse impostazioni della finestra principale, per chi non la raggiunge (Studio, dialoghi).
    public static AppSettings? Current { get; set; }

    public string Language { get; set; } = "";
    public int OutputScreenIndex { get; set; } = 1;
    public string OutputResolution { get; set; } = "Auto";
    public string AudioDeviceId { get; set; } = "";
    public string AudioDeviceName { get; set; } = "";
    public string PreviewAudioDeviceId { get; set; } = "";
    public string PreviewAudioDeviceName { get; set; } = "";
    public double ProgramVolume { get; set; } = 1;
    public double PreviewVolume { get; set; } = 1;
    public bool LoadDefaultPlaylistAtStartup { get; set; }
    public string DefaultPlaylistPath { get; set; } = "";
    public bool ResumeSession { get; set; }
    public bool DemoInstalled { get; set; }
    public bool DemoMode { get; set; }
    public string MediaFolder { get; set; } = "";
    public string PlaylistFolder { get; set; } = "";
    public string StudioFolder { get; set; } = "";
    public List<string>? VideoInputs { get; set; }
    public List<string>? CmSlots { get; set; }
    public bool CmSlotsInitialized { get; set; }
    public string DeckLinkMode { get; set; } = "";
    public int DeckLinkCardIndex { get; set; }
    public bool DeckLinkAutoStart { get; set; }
    public string ProgramCard { get; set; } = "";
    public string PreviewCard { get; set; } = "";
    public string InputCard { get; set; } = "";
    public int PreviewScreenIndex { get; set; } = -1;
    public double LivePreloadSeconds { get; set; } = 10;
    public int LiveBufferMs { get; set; }
    // Streaming (pannello in Impostazioni); le chiavi stream restano in chiaro in questo file.
    public List<StreamDestination> StreamDestinations { get; set; } = [];
    public int StreamDestinationIndex { get; set; }
    public string FfmpegPath { get; set; } = "";
    public int StreamFps { get; set; } = 30;
    public int StreamKbps { get; set; } = 4500;
    public string StreamAudioDevice { get; set; } = "";
}
