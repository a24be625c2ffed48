// Replacement for the AudioSwitcher library (AudioSwitcher.AudioApi), which no registry serves;
// written from its callers (src/AudioDeviceService.cs, src/AudioVuService.cs), only what they use.
namespace AudioSwitcher.AudioApi;

public enum DeviceState { Active = 1 }

public enum DeviceType { Playback }

public abstract class Device
{
    public Guid Id { get; protected init; }
    public string FullName { get; protected init; } = "";
    public bool IsDefaultDevice { get; protected init; }
    public DeviceType DeviceType => DeviceType.Playback;
    public DeviceState State { get; protected init; }
}

public sealed class DevicePeakValueChangedArgs(double peakValue)
{
    public double PeakValue { get; } = peakValue;
}
