/*
 * Lists the active playback endpoints and switches the system default to one of them by its Guid.
 * Each call opens and disposes its own CoreAudio controller. Failures become an empty list or
 * false instead of exceptions.
 */
using AudioSwitcher.AudioApi.CoreAudio;

namespace SeldaNex;

public static class AudioDeviceService
{
    public static List<AudioDeviceInfo> GetPlaybackDevices()
    {
        try
        {
            using var controller = new CoreAudioController();

            // The default device comes first because true sorts ahead of false in descending
            // order. The rest follow by full name.
            return controller
                .GetPlaybackDevices(AudioSwitcher.AudioApi.DeviceState.Active)
                .OrderByDescending(d => d.IsDefaultDevice)
                .ThenBy(d => d.FullName)
                .Select(d => new AudioDeviceInfo
                {
                    Id = d.Id,
                    Name = d.FullName,
                    IsDefault = d.IsDefaultDevice
                })
                .ToList();
        }
        catch
        {
            return new List<AudioDeviceInfo>();
        }
    }

    public static bool SetDefault(Guid id)
    {
        try
        {
            using var controller = new CoreAudioController();

            var device = controller.GetDevice(id);

            return device != null && device.SetAsDefault();
        }
        catch
        {
            return false;
        }
    }
}

public sealed class AudioDeviceInfo
{
    public Guid Id { get; init; }

    public string Name { get; init; } = "";

    public bool IsDefault { get; init; }
}
