using System.Diagnostics;
using System.Globalization;

namespace TaldaRix;

/// <summary>Un enregistrement : FFmpeg (vidéo + PCM du mix sur stdin) vers un .mp4 daté.</summary>
public sealed class Recorder
{
    // Détecté une seule fois, gardé pour les enregistrements suivants.
    static EncoderProfile? _encoder;

    Process? _ffmpeg;
    readonly Queue<string> _log = new();

    public AudioEngine? Engine { get; private set; }
    public string? File { get; private set; }

    /// <summary>
    /// Resolves FFmpeg, picks the encoder, counts down, then starts the audio engine and FFmpeg. A
    /// refusal or failure throws InvalidOperationException and leaves nothing running.
    /// </summary>
    public async Task StartAsync(AppSettings s, bool muted, IProgress<string> progress, Func<bool> askDownload)
    {
        var ffmpeg = await FFmpegTools.EnsureAsync(progress, askDownload, CancellationToken.None);
        _encoder ??= await FFmpegTools.DetectEncoderAsync(ffmpeg, CancellationToken.None);
        if (s.Countdown)
            for (int i = 3; i > 0; i--) { progress.Report(i + "…"); await Task.Delay(1000); }

        Engine = new AudioEngine(s.Audio, s.SystemDeviceId, s.MicDeviceId) { SystemGain = s.SystemGain, MicGain = s.MicGain, Muted = muted };
        Directory.CreateDirectory(s.OutputFolder);
        File = Path.Combine(s.OutputFolder, $"TaldaRix {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
        // Une DDA qui échoue aussitôt est retentée une fois en GDI.
        if (!Launch(ffmpeg, s, false, out bool dda) && !(dda && Launch(ffmpeg, s, true, out dda)))
        {
            Engine.Dispose();
            Engine = null;
            throw new InvalidOperationException("FFmpeg s'est arrêté : " + LastLines());
        }
        progress.Report($"Enregistrement en cours ({_encoder.Name}, {(dda ? "DDA" : "GDI")}). " + Engine.Warnings);
    }

    /// <summary>False when FFmpeg quits within its first second.</summary>
    bool Launch(string ffmpeg, AppSettings s, bool forceGdi, out bool usesDda)
    {
        var video = CaptureSource.BuildVideoInput(s.Region, s.Fps, forceGdi, out usesDda);
        var args = string.Create(CultureInfo.InvariantCulture,
            $"-hide_banner -loglevel error {video} -f f32le -ar {AudioEngine.SampleRate} -ac {AudioEngine.Channels} -i pipe:0 " +
            $"{_encoder!.ArgsFor(s.Quality)} -c:a aac -b:a 192k -shortest -y \"{File}\"");
        lock (_log) _log.Clear();
        _ffmpeg = new Process
        {
            StartInfo = new ProcessStartInfo(ffmpeg, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardError = true,
            },
        };
        // stderr lu en continu ; seules les dernières lignes sont gardées pour un message d'erreur.
        _ffmpeg.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_log) { _log.Enqueue(e.Data); if (_log.Count > 10) _log.Dequeue(); }
        };
        _ffmpeg.Start();
        _ffmpeg.BeginErrorReadLine();
        Engine!.Output = _ffmpeg.StandardInput.BaseStream;
        if (!_ffmpeg.WaitForExit(1000)) return true;
        _ffmpeg.WaitForExit();
        return false;
    }

    string LastLines() { lock (_log) return string.Join(Environment.NewLine, _log).Trim(); }

    /// <summary>
    /// Stops the audio, closes FFmpeg's stdin so that -shortest ends the file, and waits for FFmpeg.
    /// Returns the file written.
    /// </summary>
    public string Stop()
    {
        Engine?.Dispose();
        Engine = null;
        try { _ffmpeg?.StandardInput.Close(); } catch { }
        _ffmpeg?.WaitForExit();
        if (_ffmpeg is { ExitCode: not 0 })
            throw new InvalidOperationException("FFmpeg s'est arrêté : " + LastLines());
        return File!;
    }
}
