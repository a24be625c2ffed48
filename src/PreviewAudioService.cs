/*
 * Plays a preview of a media file on one chosen render endpoint. Load builds a Media Foundation
 * reader and a shared-mode WASAPI output for an endpoint ID from GetDevices. Play, Pause, Seek and
 * Volume then act on that pair until Stop or Dispose releases it. Errors are swallowed throughout,
 * so callers see failure only through Load returning false or IsReady.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SeldaNex;

public sealed class PreviewAudioService : IDisposable
{
    private MediaFoundationReader? _reader;
    private WasapiOut? _output;
    private string _deviceId = "";
    private string _sourcePath = "";

    public bool IsReady => _reader != null && _output != null;

    public string DeviceId => _deviceId;

    public double Volume
    {
        // Reads as full volume when nothing is loaded, and the setter does nothing then, so a
        // volume set before Load is lost.
        get => _output?.Volume ?? 1.0;
        set
        {
            try
            {
                if (_output != null)
                    _output.Volume = (float)Math.Clamp(value, 0.0, 1.0);
            }
            catch { }
        }
    }

    public static List<PreviewAudioDeviceInfo> GetDevices()
    {
        var result = new List<PreviewAudioDeviceInfo>();

        try
        {
            using var enumerator = new MMDeviceEnumerator();

            var devices = enumerator
                .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            foreach (var device in devices)
            {
                result.Add(new PreviewAudioDeviceInfo
                {
                    Id = device.ID,
                    Name = device.FriendlyName
                });
            }
        }
        catch
        {
        }

        // Because the list lives outside the try, devices added before a failure are still
        // returned.
        return result;
    }

    public bool Load(
        string filePath,
        string deviceId,
        TimeSpan startAt)
    {
        // The previous pair is released first, so a failed Load leaves nothing loaded.
        Stop();

        if (string.IsNullOrWhiteSpace(filePath) ||
            string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        MediaFoundationReader? reader = null;
        WasapiOut? output = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();

            var device = enumerator.GetDevice(deviceId);

            if (device == null)
                return false;

            reader = new MediaFoundationReader(filePath);

            // Init runs before the pair is stored, so if it throws, IsReady stays false.
            output = new WasapiOut(
                device,
                AudioClientShareMode.Shared,
                useEventSync: true,
                latency: 50);

            output.Init(reader);

            _reader = reader;
            _output = output;

            _deviceId = deviceId;
            _sourcePath = filePath;

            // Offsets of zero or less, or at or past the end, are ignored and playback starts from
            // the beginning; 90 s into a 60 s file is one example.
            if (startAt > TimeSpan.Zero &&
                startAt < reader.TotalTime)
            {
                reader.CurrentTime = startAt;
            }

            return true;
        }
        catch
        {
            Stop();
            // A pair that failed before reaching the fields is released here.
            try { output?.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }

            return false;
        }
    }

    public void Play()
    {
        try
        {
            _output?.Play();
        }
        catch
        {
        }
    }

    public void Pause()
    {
        try
        {
            _output?.Pause();
        }
        catch
        {
        }
    }

    public void Stop()
    {
        try
        {
            _output?.Stop();
        }
        catch
        {
        }

        try
        {
            _output?.Dispose();
        }
        catch
        {
        }

        try
        {
            _reader?.Dispose();
        }
        catch
        {
        }

        _output = null;
        _reader = null;

        _deviceId = "";
        _sourcePath = "";
    }

    public void Seek(TimeSpan position)
    {
        try
        {
            if (_reader == null)
                return;

            // Pauses only if the preview was playing and resumes afterwards, so a paused preview
            // stays paused. Negative positions become zero, while positions past the end pass
            // through unchanged.
            bool wasPlaying =
                _output?.PlaybackState ==
                PlaybackState.Playing;

            if (wasPlaying)
                _output?.Pause();

            _reader.CurrentTime =
                position < TimeSpan.Zero
                    ? TimeSpan.Zero
                    : position;

            if (wasPlaying)
                _output?.Play();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Stop();
    }
}

public sealed class PreviewAudioDeviceInfo
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public override string ToString()
    {
        return Name;
    }
}
