/*
 * Drives a level meter from the peak value of one active playback endpoint. Start picks the
 * endpoint, subscribes a PeakObserver to its peak stream and starts a 20 ms timer. Each peak event
 * sets a target level scaled by the program volume, and each tick eases the shown level toward
 * that target and raises LevelsChanged. Level and status fields are shared between the peak
 * thread, the timer thread and public callers under _sync, and events are raised after the lock is
 * released. While the program fader moves, peaks are counted but leave the target alone.
 */
using System.Globalization;
using System.Text;
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;

namespace SeldaNex;

public sealed class AudioVuService : IDisposable
{
    /// <summary>
    /// Guards the level, counter and status fields. The controller, device, subscription and timer
    /// references are assigned outside it, by Start and Stop.
    /// </summary>
    private readonly object _sync = new();

    private CoreAudioController? _controller;
    private Device? _device;
    private IDisposable? _peakSubscription;
    private PeakObserver? _peakObserver;

    private System.Threading.Timer? _displayTimer;

    private string? _deviceId;
    private string _deviceName = "NESSUNO";
    private string _state = "STOPPED";
    private string _lastError = "";
    private string _lastEventType = "";

    /// <summary>
    /// _targetLevel is the post-fader level the meter moves toward, and _displayLevel is the eased
    /// value that is published. _lastRawPeak keeps the pre-fader peak so the target can be rebuilt
    /// when the volume changes.
    /// </summary>
    private double _targetLevel;
    private double _displayLevel;
    private double _lastRawPeak;

    private long _peakEventCount;
    private DateTime _lastDataUtc;
    private bool _started;

    private double _programVolume = 1.0;
    private bool _programFaderChanging;

    /// <summary>
    /// While UtcNow is before this instant, incoming peaks leave the levels unchanged, even after
    /// the fader flag is cleared.
    /// </summary>
    private DateTime _faderChangeUntilUtc =
        DateTime.MinValue;

    /// <summary>
    /// Every raise in this class passes the same value for both arguments.
    /// </summary>
    public event Action<double, double>?
        LevelsChanged;

    public event Action<string>?
        DiagnosticsChanged;

    /// <summary>
    /// Builds the text while holding the lock, so the snapshot is consistent. If reading the
    /// device's properties fails, the error is written into the text instead of being thrown.
    /// </summary>
    public string GetDiagnostics()
    {
        lock (_sync)
        {
            var sb = new StringBuilder();

            sb.AppendLine(
                "SELDANEX — DIAGNOSTICA VU");

            sb.AppendLine(
                new string('=', 44));

            sb.AppendLine(
                "ENGINE: AudioSwitcher CoreAudio endpoint peak");

            sb.AppendLine(
                "DISPLAY REFRESH: 20 ms (~50 FPS)");

            sb.AppendLine(
                $"Stato: {_state}");

            sb.AppendLine(
                $"Device ID richiesto: {_deviceId ?? "(default)"}");

            sb.AppendLine(
                $"Device: {_deviceName}");

            if (_device is not null)
            {
                try
                {
                    sb.AppendLine(
                        $"Device ID reale: {_device.Id}");

                    sb.AppendLine(
                        $"Device Type: {_device.DeviceType}");

                    sb.AppendLine(
                        $"Device State: {_device.State}");

                    sb.AppendLine(
                        $"Default: {_device.IsDefaultDevice}");
                }
                catch (Exception ex)
                {
                    sb.AppendLine(
                        $"Device info error: {ex.Message}");
                }
            }

            sb.AppendLine(
                "DataFlow: RENDER");

            sb.AppendLine(
                $"Peak subscription: {(_peakSubscription is null ? "NULL" : "ATTIVA")}");

            sb.AppendLine(
                $"Display timer: {(_displayTimer is null ? "NULL" : "ATTIVO 20 ms")}");

            sb.AppendLine(
                $"Eventi peak ricevuti: {_peakEventCount:N0}");

            sb.AppendLine(
                $"Ultimo evento: {(_lastDataUtc == DateTime.MinValue ? "MAI" : _lastDataUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))}");

            sb.AppendLine(
                $"Peak endpoint raw: {_lastRawPeak:0.00}");

            // Divides the target back by the volume to recover the pre-fader peak. The 0.0001
            // floor avoids dividing by zero when the volume is 0.
            sb.AppendLine(
                $"Peak endpoint normalizzato: {(_targetLevel / Math.Max(_programVolume, 0.0001)):0.0000}");

            sb.AppendLine(
                $"Program master/fader: {_programVolume * 100.0:0}%");

            sb.AppendLine(
                $"VU post-fader: {_displayLevel:0.0000}");

            // For example, 0.5 gives 20·log10(0.5) ≈ -6.0 dB, and anything at or below 0.0001 is
            // shown as minus infinity.
            sb.AppendLine(
                $"VU dBFS: {(_displayLevel <= 0.0001 ? "-∞" : (20.0 * Math.Log10(Math.Max(0.0001, _displayLevel))).ToString("0.0", CultureInfo.InvariantCulture))} dB");

            sb.AppendLine(
                $"L: {_displayLevel:0.0000}   R: {_displayLevel:0.0000}");

            sb.AppendLine(
                "Nota: l'endpoint meter AudioSwitcher fornisce un peak scalare; L/R sono quindi lo stesso peak.");

            if (!string.IsNullOrWhiteSpace(_lastEventType))
                sb.AppendLine(
                    $"Event type: {_lastEventType}");

            if (!string.IsNullOrWhiteSpace(_lastError))
                sb.AppendLine(
                    $"ERRORE: {_lastError}");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Zeros the meter but keeps the subscription and the event counter. The last-data time is set
    /// to now.
    /// </summary>
    public void ResetLevel()
    {
        lock (_sync)
        {
            _targetLevel = 0;
            _displayLevel = 0;
            _lastRawPeak = 0;
            _lastEventType = "RESET BY PLAYBACK CONTROL";
            _lastDataUtc = DateTime.UtcNow;
        }

        LevelsChanged?.Invoke(0, 0);
        PublishDiagnostics();
    }

    /// <summary>
    /// Guards against peaks for 120 ms, and for as long as the flag stays set.
    /// EndProgramFaderChange is the only place the flag is cleared.
    /// </summary>
    public void BeginProgramFaderChange()
    {
        lock (_sync)
        {
            _programFaderChanging = true;

            _faderChangeUntilUtc =
                DateTime.UtcNow.AddMilliseconds(120);
        }
    }

    /// <summary>
    /// Keeps the guard for 80 ms more after the flag is cleared. The target is rebuilt from the
    /// last unguarded peak at the current volume; for example, raw 0.6 at volume 0.5 gives 0.3.
    /// </summary>
    public void EndProgramFaderChange()
    {
        lock (_sync)
        {
            _programFaderChanging = false;

            _faderChangeUntilUtc =
                DateTime.UtcNow.AddMilliseconds(80);

            _targetLevel =
                Math.Clamp(
                    _lastRawPeak * _programVolume,
                    0.0,
                    1.0);
        }
    }

    /// <summary>
    /// The target is rebuilt at once only when no fader move is flagged. Otherwise
    /// EndProgramFaderChange rebuilds it.
    /// </summary>
    public void SetProgramVolume(double volume)
    {
        lock (_sync)
        {
            _programVolume =
                Math.Clamp(volume,
                           0.0,
                           1.0);

            if (!_programFaderChanging)
            {
                _targetLevel =
                    Math.Clamp(
                        _lastRawPeak * _programVolume,
                        0.0,
                        1.0);
            }
        }

        PublishDiagnostics();
    }

    /// <summary>
    /// Stop runs first, releasing any earlier controller, subscription and timer before new ones
    /// are made.
    /// </summary>
    public void Start(string? deviceId = null)
    {
        Stop();

        _deviceId = deviceId;

        SetState("STARTING");

        try
        {
            _controller =
                new CoreAudioController();

            var devices =
                _controller
                    .GetPlaybackDevices(
                        AudioSwitcher.AudioApi.DeviceState
                        .Active)
                    .ToList();

            CoreAudioDevice? selected = null;

            // An id that is blank, not a Guid, or matches no active device falls back to the
            // default endpoint, then to the first active one.
            if (!string.IsNullOrWhiteSpace(deviceId)
                && Guid.TryParse(
                    deviceId,
                    out var wanted))
            {
                selected =
                    devices.FirstOrDefault(d =>
                        d.Id == wanted);
            }

            selected ??=
                devices.FirstOrDefault(
                    d => d.IsDefaultDevice)
                ?? devices.FirstOrDefault();

            // With no active device there is no subscription or timer, and a zero level is pushed
            // once.
            if (selected is null)
            {
                SetError(
                    "Nessun dispositivo playback CoreAudio attivo trovato.");

                SetState("NO DEVICE");

                LevelsChanged?.Invoke(
                    0,
                    0);

                PublishDiagnostics();

                return;
            }

            _device = selected;

            _deviceName =
                selected.FullName;

            // The requested id is replaced by the real one, so diagnostics show the device
            // actually chosen.
            _deviceId =
                selected.Id.ToString();

            // State is reset and _started is set before subscribing and starting the timer. The
            // first peak and the first tick therefore work on fresh state.
            lock (_sync)
            {
                _peakEventCount = 0;
                _targetLevel = 0;
                _displayLevel = 0;
                _lastRawPeak = 0;
                _lastDataUtc =
                    DateTime.MinValue;
                _lastError = "";
                _lastEventType = "";
                _started = true;
            }

            _peakObserver =
                new PeakObserver(this);

            _peakSubscription =
                selected
                .PeakValueChanged
                .Subscribe(
                    _peakObserver);

            // Ticks run on thread-pool threads every 20 ms, so LevelsChanged handlers are not
            // called on the thread that called Start.
            _displayTimer =
                new System.Threading.Timer(
                    DisplayTick,
                    null,
                    20,
                    20);

            SetState(
                "RUNNING - PEAK METER ATTIVO");

            PublishDiagnostics();
        }
        catch (Exception ex)
        {
            SetError(
                ex.GetType().Name +
                ": " +
                ex.Message);

            SetState("START ERROR");

            PublishDiagnostics();

            Stop();
        }
    }

    /// <summary>
    /// Exceptions here are recorded as the last error instead of being thrown back into the peak
    /// stream.
    /// </summary>
    private void OnPeakValueChanged(
        DevicePeakValueChangedArgs args)
    {
        try
        {
            double raw =
                ExtractNumericPeak(args);

            // Alcuni driver possono riportare scala 0-100, non 0-1.
            if (raw > 1.000001)
                raw /= 100.0;

            // For example, 45 becomes 0.45 above, while 150 becomes 1.5 and is clamped to 1 here.
            raw =
                Math.Clamp(raw,
                           0.0,
                           1.0);

            lock (_sync)
            {
                _peakEventCount++;
                _lastDataUtc =
                    DateTime.UtcNow;

                var now = DateTime.UtcNow;

                // Events inside the guard still raise the counter and the timestamp, but they keep
                // both _lastRawPeak and _targetLevel.
                var isFaderGuard =
                    _programFaderChanging ||
                    now < _faderChangeUntilUtc;

                if (!isFaderGuard)
                {
                    _lastRawPeak = raw;

                    _targetLevel =
                        Math.Clamp(
                            raw * _programVolume,
                            0.0,
                            1.0);
                }

                _lastEventType =
                    args.GetType().FullName
                    ?? args.GetType().Name;

                _state =
                    isFaderGuard
                        ? "RUNNING - FADER GUARD"
                        : "RUNNING - DATI RICEVUTI";
            }
        }
        catch (Exception ex)
        {
            SetError(
                ex.GetType().Name +
                ": " +
                ex.Message);

            PublishDiagnostics();
        }
    }

    /// <summary>
    /// Closes 92% of the gap per tick when the level rises and 18% when it falls, so the meter
    /// attacks fast and releases slowly.
    /// </summary>
    private void DisplayTick(object? state)
    {
        double display;

        lock (_sync)
        {
            if (!_started)
                return;

            if (_targetLevel >= _displayLevel)
            {
                // For example, with display 0.1 and target 0.5: 0.1 + 0.4 × 0.92 = 0.468 after one
                // tick.
                _displayLevel +=
                    (_targetLevel - _displayLevel) *
                    0.92;
            }
            else
            {
                // For example, with display 0.5 and target 0: 0.5 − 0.5 × 0.18 = 0.41; each silent
                // tick keeps 82% of the level.
                _displayLevel +=
                    (_targetLevel - _displayLevel) *
                    0.18;
            }

            // The falling curve only approaches zero, so without this snap a silent meter would
            // never read exactly 0.
            if (_displayLevel < 0.0005 &&
                _targetLevel <= 0.0001)
            {
                _displayLevel = 0;
            }

            display =
                Math.Clamp(
                    _displayLevel,
                    0.0,
                    1.0);
        }

        LevelsChanged?.Invoke(
            display,
            display);
    }

    /// <summary>
    /// Reads the peak by reflection. It first tries the public property named PeakValue, Peak,
    /// Value or Level, ignoring case. It then tries any public float, double or decimal property,
    /// and returns 0 when none gives a number.
    /// </summary>
    private static double ExtractNumericPeak(
        DevicePeakValueChangedArgs args)
    {
        if (args is null)
            return 0;

        var type = args.GetType();

        foreach (var name in new[]
        {
            "PeakValue",
            "Peak",
            "Value",
            "Level"
        })
        {
            var prop =
                type.GetProperty(
                    name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.IgnoreCase);

            if (prop is null)
                continue;

            object? value =
                prop.GetValue(args);

            // Each value goes through its invariant-culture text, so numbers and numeric text
            // parse the same way. A value that does not parse moves on to the next candidate.
            if (value is not null &&
                double.TryParse(
                    Convert.ToString(
                        value,
                        CultureInfo.InvariantCulture),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed))
            {
                return parsed;
            }
        }

        foreach (var prop in type.GetProperties(
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.Instance))
        {
            if (prop.PropertyType == typeof(float) ||
                prop.PropertyType == typeof(double) ||
                prop.PropertyType == typeof(decimal))
            {
                object? value =
                    prop.GetValue(args);

                if (value is not null &&
                    double.TryParse(
                        Convert.ToString(
                            value,
                            CultureInfo.InvariantCulture),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsed))
                {
                    return parsed;
                }
            }
        }

        return 0;
    }

    private void SetState(string state)
    {
        lock (_sync)
        {
            _state = state;
        }
    }

    private void SetError(string error)
    {
        lock (_sync)
        {
            _lastError = error;
        }
    }

    /// <summary>
    /// GetDiagnostics has released the lock before handlers run, so they may call back into the
    /// service.
    /// </summary>
    private void PublishDiagnostics()
    {
        DiagnosticsChanged?.Invoke(
            GetDiagnostics());
    }

    /// <summary>
    /// Disposes the timer, then the subscription, then the controller, each failure isolated from
    /// the rest. It then clears _started under the lock, so a tick still waiting for it returns
    /// without publishing. The last-data time becomes the stop time.
    /// </summary>
    public void Stop()
    {
        try
        {
            _displayTimer?.Dispose();
        }
        catch
        {
        }

        _displayTimer = null;

        try
        {
            _peakSubscription?.Dispose();
        }
        catch
        {
        }

        _peakSubscription = null;
        _peakObserver = null;

        _device = null;

        try
        {
            _controller?.Dispose();
        }
        catch
        {
        }

        _controller = null;

        lock (_sync)
        {
            _targetLevel = 0;
            _displayLevel = 0;
            _lastRawPeak = 0;
            _state = "STOPPED";
            _lastDataUtc = DateTime.UtcNow;
            _started = false;
        }

        LevelsChanged?.Invoke(0, 0);
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Forwards peak values to OnPeakValueChanged, and stream errors and completion to the owner's
    /// state and diagnostics.
    /// </summary>
    private sealed class PeakObserver :
        IObserver<DevicePeakValueChangedArgs>
    {
        private readonly AudioVuService _owner;

        public PeakObserver(
            AudioVuService owner)
        {
            _owner = owner;
        }

        public void OnNext(
            DevicePeakValueChangedArgs value)
        {
            _owner.OnPeakValueChanged(value);
        }

        public void OnError(Exception error)
        {
            _owner.SetError(
                "Peak meter: " +
                error.GetType().Name +
                ": " +
                error.Message);

            _owner.SetState("PEAK ERROR");

            _owner.PublishDiagnostics();
        }

        public void OnCompleted()
        {
            _owner.SetState(
                "PEAK COMPLETED");

            _owner.PublishDiagnostics();
        }
    }
}
