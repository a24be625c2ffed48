// Replacement for the AudioSwitcher library (AudioSwitcher.AudioApi.CoreAudio), which no registry
// serves; written from its callers (src/AudioDeviceService.cs, src/AudioVuService.cs). Devices and
// peak meter come from NAudio's Core Audio API; the default endpoint is set through Windows'
// policy-config COM interface, which no package declares.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using AudioSwitcher.AudioApi;
using DeviceState = AudioSwitcher.AudioApi.DeviceState;

namespace AudioSwitcher.AudioApi.CoreAudio;

public sealed class CoreAudioController : IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly List<MMDevice> _devices = new();

    public IEnumerable<CoreAudioDevice> GetPlaybackDevices(DeviceState state) =>
        RenderDevices((NAudio.CoreAudioApi.DeviceState)state);

    public CoreAudioDevice? GetDevice(Guid id) =>
        RenderDevices(NAudio.CoreAudioApi.DeviceState.All).FirstOrDefault(d => d.Id == id);

    private List<CoreAudioDevice> RenderDevices(NAudio.CoreAudioApi.DeviceState state)
    {
        string? defaultId = null;
        if (_enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Console, out var def))
            using (def) defaultId = def.ID;
        using var all = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, state);
        var list = new List<CoreAudioDevice>();
        foreach (var d in all)
        {
            _devices.Add(d);
            list.Add(new CoreAudioDevice(d, d.ID == defaultId));
        }
        return list;
    }

    public void Dispose()
    {
        foreach (var d in _devices) d.Dispose();
        _enumerator.Dispose();
    }
}

public sealed class CoreAudioDevice : Device
{
    private readonly MMDevice _device;

    internal CoreAudioDevice(MMDevice device, bool isDefault)
    {
        _device = device;
        // Endpoint ids end with the endpoint's GUID: {0.0.0.00000000}.{guid}
        Id = Guid.Parse(device.ID[(device.ID.LastIndexOf('.') + 1)..]);
        FullName = device.FriendlyName;
        IsDefaultDevice = isDefault;
        State = (DeviceState)device.State;
        PeakValueChanged = new PeakMeter(device);
    }

    public IObservable<DevicePeakValueChangedArgs> PeakValueChanged { get; }

    /// <summary>Makes this endpoint the default for the console and multimedia roles.</summary>
    public bool SetAsDefault()
    {
        var config = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            return config.SetDefaultEndpoint(_device.ID, 0) == 0 && config.SetDefaultEndpoint(_device.ID, 1) == 0;
        }
        finally
        {
            Marshal.ReleaseComObject(config);
        }
    }

    /// <summary>Polls the endpoint peak meter every 20 ms and reports each change.</summary>
    private sealed class PeakMeter(MMDevice device) : IObservable<DevicePeakValueChangedArgs>
    {
        public IDisposable Subscribe(IObserver<DevicePeakValueChangedArgs> observer)
        {
            var meter = device.AudioMeterInformation;
            float last = -1;
            Timer? timer = null;
            timer = new Timer(_ =>
            {
                try
                {
                    float peak = meter.MasterPeakValue;
                    if (peak != last) observer.OnNext(new DevicePeakValueChangedArgs(last = peak));
                }
                catch (Exception ex)
                {
                    timer?.Dispose();
                    observer.OnError(ex);
                }
            }, null, 0, 20);
            return timer;
        }
    }
}

[ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
internal class PolicyConfigClient { }

[ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPolicyConfig
{
    // The first ten methods (mix/device format, processing period, share mode, property values)
    // are not called; they only hold their places in the vtable.
    void Unused1(); void Unused2(); void Unused3(); void Unused4(); void Unused5();
    void Unused6(); void Unused7(); void Unused8(); void Unused9(); void Unused10();

    [PreserveSig]
    int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
}
