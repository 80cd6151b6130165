using NAudio.Wave;

// Settings, PATH and the audio endpoints are process-wide: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaRix.Tests;

static class TestEnv
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    static readonly string BasePath = Environment.GetEnvironmentVariable("PATH") ?? "";

    /// <summary>
    /// A new empty data folder for AppPaths; with ffmpeg, the FFmpeg stand-in is found through
    /// PATH as FindExisting splits it.
    /// </summary>
    public static string Fresh(bool ffmpeg = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "taldarix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("PATH", (ffmpeg ? Stubs + ";" : "") + BasePath);
        Endpoints("", "");
        return dir;
    }

    /// <summary>Audio endpoints of the WASAPI stand-in: WAV files, system sound then microphones.</summary>
    public static void Endpoints(string render, string capture)
    {
        Environment.SetEnvironmentVariable("TALDARIX_RENDER_WAV", render);
        Environment.SetEnvironmentVariable("TALDARIX_CAPTURE_WAV", capture);
    }

    /// <summary>One second of a constant value, in the given format.</summary>
    public static string Wav(string dir, string name, WaveFormat fmt, float value)
    {
        var path = Path.Combine(dir, name);
        using var w = new WaveFileWriter(path, fmt);
        for (int i = 0; i < fmt.SampleRate * fmt.Channels; i++) w.WriteSample(value);
        return path;
    }
}
