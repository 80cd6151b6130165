/*
 * Records system sound through WASAPI loopback and/or a microphone through NAudio. Each source is
 * converted to stereo float at 48 kHz with a live gain, and all sources are summed in one mixer. A
 * source's DataAvailable handler pushes raw bytes into its own two-second buffer. A separate
 * background pump thread reads the mixer by the clock and writes raw float PCM to Output, which
 * can be set, replaced or cleared at any time. Mute, gains, Output and the stop flag are volatile
 * fields that the pump reads on each tick, while the peak and the warnings share one lock. Dispose
 * stops the pump first, then each capture.
 */
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TaldaRix;

/// <summary>
/// Audio hors FFmpeg: WASAPI loopback (son système) et/ou WASAPI micro, mixés en stéréo 48 kHz float
/// et poussés en temps réel, par tranches de 10 ms, vers le flux de sortie.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    readonly Thread _pump;
    volatile System.IO.Stream? _output;
    volatile bool _stop;
    volatile bool _muted;
    float _peak;
    bool _disposed;
    readonly List<IWaveIn> _captures = [];
    /// <summary>
    /// ReadFully makes the mixer always return the full count, padding with silence, so the pump
    /// gets whole 10 ms blocks even when no source was added.
    /// </summary>
    readonly MixingSampleProvider _mixer =
        new(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };
    readonly object _lock = new();
    string _warnings = "";
    volatile float _sysGain = 1f, _micGain = 1f;

    public AudioEngine(AudioMode mode, string? systemDeviceId = null, string? micDeviceId = null)
    {
        // In Mixte both branches run, so two inputs are added. A source that cannot be opened only
        // leaves a warning.
        if (mode is AudioMode.Systeme or AudioMode.Mixte)
            AddSource("son système", systemDeviceId, loopback: true, () => _sysGain);
        if (mode is AudioMode.Micro or AudioMode.Mixte)
            AddSource("microphone", micDeviceId, loopback: false, () => _micGain);
        // The pump starts after the sources are added, so its first mixer reads already include
        // them.
        _pump = new Thread(Pump) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "AudioPump" };
        _pump.Start();
    }

    /// <summary>Gains en direct, bornés à 0..200 %.</summary>
    public float SystemGain { get => _sysGain; set => _sysGain = Math.Clamp(value, 0f, 2f); }
    public float MicGain { get => _micGain; set => _micGain = Math.Clamp(value, 0f, 2f); }

    /// <summary>
    /// Returns the active capture or render endpoints. Any failure during enumeration yields an
    /// empty list instead of an exception.
    /// </summary>
    public static IReadOnlyList<AudioDevice> ListDevices(bool capture)
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            return en.EnumerateAudioEndPoints(capture ? DataFlow.Capture : DataFlow.Render, DeviceState.Active)
                .Select(d => new AudioDevice(d.ID, d.FriendlyName)).ToList();
        }
        catch { return Array.Empty<AudioDevice>(); }
    }

    /// <summary>Messages accumulés sur les sources indisponibles.</summary>
    public string Warnings { get { lock (_lock) return _warnings; } }

    public bool Muted { get => _muted; set => _muted = value; }

    /// <summary>Poignée d'écriture du PCM f32le 48 kHz stéréo (entrée raw de FFmpeg).</summary>
    public System.IO.Stream? Output { get => _output; set => _output = value; }

    /// <summary>Pic du mix depuis le dernier appel, pour le vu mètre.</summary>
    public float ReadPeakAndReset()
    {
        // The peak is read and cleared under the same lock the pump uses to raise it, so no peak
        // is lost between the read and the reset.
        lock (_lock) { var p = _peak; _peak = 0; return p; }
    }

    void Warn(string text) { lock (_lock) _warnings += text; }

    void AddSource(string label, string? id, bool loopback, Func<float> gain)
    {
        // Matériel indisponible ou muet: on prévient, l'enregistrement continue avec les autres.
        if (!string.IsNullOrEmpty(id) && TryAdd(label, id, loopback, gain, out _)) return;
        if (!string.IsNullOrEmpty(id))
            Warn(label + " choisi introuvable, périphérique par défaut utilisé. ");
        if (!TryAdd(label, null, loopback, gain, out var error))
            Warn(label + " indisponible : " + error.Message + ". ");
    }

    bool TryAdd(string label, string? id, bool loopback, Func<float> gain, out Exception error)
    {
        IWaveIn? cap = null;
        // error only matters when false is returned; null! satisfies the out parameter on success.
        error = null!;
        try
        {
            // id null: périphérique par défaut.
            if (string.IsNullOrEmpty(id))
                cap = loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
            else
            {
                using var en = new MMDeviceEnumerator();
                MMDevice dev = en.GetDevice(id);
                cap = loopback ? new WasapiLoopbackCapture(dev) : new WasapiCapture(dev);
            }
            WaveFormat fmt = cap.WaveFormat;
            // This declares how the captured bytes will be interpreted: 16- or 24-bit integers, or
            // 32 bits as IEEE float. Any other depth throws and ends in the catch.
            WaveFormat capFmt = fmt.BitsPerSample switch
            {
                16 or 24 => new WaveFormat(fmt.SampleRate, fmt.BitsPerSample, fmt.Channels),
                32 => WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, fmt.Channels),
                _ => throw new NotSupportedException($"format {fmt.BitsPerSample} bits non géré"),
            };
            // Overflow drops new data instead of throwing, and ReadFully pads with silence when
            // the capture falls behind the pump.
            var buf = new BufferedWaveProvider(capFmt)
            {
                BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true,
                ReadFully = true,   // la source livre toujours assez d'octets, silence de repli
            };
            cap.DataAvailable += (_, e) => buf.AddSamples(e.Buffer, 0, e.BytesRecorded);
            // A capture that stops on an error adds a warning but stays in the mixer, where its
            // buffer then yields silence.
            cap.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Warn(label + " indisponible : " + e.Exception.Message + ". ");
            };
            // Ramené en stéréo, puis rééchantillonné si le périphérique n'est pas à 48 kHz.
            ISampleProvider stereo = new StereoSampleProvider(buf.ToSampleProvider());
            // A 44.1 kHz device, for example, goes through the WDL resampler to reach 48 kHz,
            // while a 48 kHz device skips this step.
            if (capFmt.SampleRate != SampleRate)
                stereo = new WdlResamplingSampleProvider(stereo, SampleRate);
            _mixer.AddMixerInput(new GainSampleProvider(stereo, gain));
            cap.StartRecording();
            // The capture is tracked for Dispose only after StartRecording has succeeded; on
            // failure, the catch disposes it instead.
            _captures.Add(cap);
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            try { cap?.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Pompe temps réel: émet par tranches de 10 ms ce qui est dû d'après l'horloge,
    /// avec 60 ms de retard pour laisser les captures remplir leurs tampons.
    /// </summary>
    void Pump()
    {
        var sw = Stopwatch.StartNew();
        // 960 floats are 480 stereo frames, which is 10 ms at 48 kHz; the byte buffer holds 4
        // bytes per float.
        var tick = new float[960];                  // 10 ms de stéréo (480 trames)
        var byteTick = new byte[tick.Length * 4];
        long framesDone = 0;
        while (!_stop)
        {
            // Frames due equal (elapsed − 0.06 s) × 48000. After 1.06 s, for example, 48000 frames
            // are due, so 100 ticks are emitted before sleeping. After a stall, every overdue tick
            // is emitted at once.
            for (double due = (sw.Elapsed.TotalSeconds - 0.06) * SampleRate;
                 !_stop && framesDone + 480 <= due; framesDone += 480)
            {
                _mixer.Read(tick, 0, tick.Length);
                // Mute is applied after mixing, so the clock keeps advancing and the output
                // receives continuous silence.
                float m = _muted ? 0f : 1f;
                float peak = 0f;
                for (int i = 0; i < tick.Length; i++)
                {
                    // Two sources, each with a gain of up to 2, can exceed full scale, so every
                    // sample is clamped to −1..1.
                    float v = Math.Clamp(tick[i] * m, -1f, 1f);
                    tick[i] = v;
                    peak = Math.Max(peak, Math.Abs(v));
                }

                lock (_lock) if (peak > _peak) _peak = peak;
                // A local snapshot keeps a concurrent swap from changing the stream mid-write. On
                // a write error, the field is cleared only if it still holds the failed stream, so
                // a newly set stream is kept.
                var output = _output;
                if (output != null)
                {
                    // This copies the floats' raw bytes, which on little-endian Windows give the
                    // f32le layout expected by Output.
                    Buffer.BlockCopy(tick, 0, byteTick, 0, byteTick.Length);
                    try { output.Write(byteTick, 0, byteTick.Length); }
                    catch { if (_output == output) _output = null; }
                }
            }
            // The 5 ms sleep is shorter than one tick, so due frames are picked up promptly.
            Thread.Sleep(5);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop = true;
        // The pump gets at most one second to exit before the captures are stopped.
        try { _pump.Join(1000); } catch { }
        foreach (var cap in _captures)
        {
            try { cap.StopRecording(); } catch { }
            try { cap.Dispose(); } catch { }
        }
        _captures.Clear();
    }

    /// <summary>Gain appliqué en direct, relu à chaque lecture.</summary>
    internal sealed class GainSampleProvider : ISampleProvider
    {
        readonly ISampleProvider _src;
        readonly Func<float> _gain;

        public GainSampleProvider(ISampleProvider src, Func<float> gain)
        {
            _src = src;
            _gain = gain;
        }

        public WaveFormat WaveFormat => _src.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _src.Read(buffer, offset, count);
            // The gain is read once per Read call, so a change takes effect from the next block.
            float g = _gain();
            for (int i = 0; i < read; i++) buffer[offset + i] *= g;
            return read;
        }
    }

    /// <summary>Ramène une source à deux canaux: mono dupliqué, sinon les deux premiers canaux.</summary>
    internal sealed class StereoSampleProvider : ISampleProvider
    {
        readonly ISampleProvider _src;
        float[] _tmp = Array.Empty<float>();

        public StereoSampleProvider(ISampleProvider src)
        {
            _src = src;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int ch = _src.WaveFormat.Channels;
            // count is in floats, so frames = count / 2. For example, 960 floats from a 6-channel
            // source need 2880 source floats.
            int frames = count / 2;
            if (_tmp.Length < frames * ch) _tmp = new float[frames * ch];
            // A partial read is truncated to whole frames.
            int got = _src.Read(_tmp, 0, frames * ch) / ch;
            for (int i = 0; i < got; i++)
            {
                buffer[offset + 2 * i] = _tmp[i * ch];
                // For mono, i * ch equals i, so the single sample is duplicated. Otherwise
                // channels 0 and 1 are kept and the rest are dropped.
                buffer[offset + 2 * i + 1] = ch == 1 ? _tmp[i] : _tmp[i * ch + 1];
            }
            return got * 2;
        }
    }
}
