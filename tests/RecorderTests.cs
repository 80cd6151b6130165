/*
 * Records end to end with two WAV endpoints at 0.3. It checks the output folder, an h264 stream
 * 320 wide plus aac, the duration, and audible sound in the file. It also checks that a zone off
 * the screen makes FFmpeg quit at once, with its stderr in the message and no engine or ffmpeg
 * process left.
 */
using System.Diagnostics;
using NAudio.Wave;
using Xunit;

namespace TaldaRix.Tests;

/// <summary>Records the Xvfb screen ($DISPLAY) through the FFmpeg stand-in.</summary>
public class RecorderTests
{
    /// <summary>
    /// The caller chooses x; 100000 puts the zone far beyond the screen.
    /// </summary>
    static AppSettings Settings(string dir, int x)
    {
        TestEnv.Endpoints(TestEnv.Wav(dir, "sys.wav", WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 0.3f),
            TestEnv.Wav(dir, "mic.wav", new WaveFormat(44100, 16, 1), 0.3f));
        return new AppSettings { X = x, Width = 320, Height = 240, Countdown = false, OutputFolder = Path.Combine(dir, "vidéos") };
    }

    [Fact]
    public async Task RecordsTheZoneAndItsSoundToMp4()
    {
        var dir = TestEnv.Fresh();
        var recorder = new Recorder();
        await recorder.StartAsync(Settings(dir, 0), false, new Progress<string>(), () => false);
        await Task.Delay(2500);
        var file = recorder.Stop();

        Assert.Equal(Path.Combine(dir, "vidéos"), Path.GetDirectoryName(file));
        var (_, probe) = await FFmpegTools.RunAsync("ffprobe",
            $"-v error -show_entries stream=codec_name,width:format=duration -of compact=nk=1 \"{file}\"", default);
        var lines = probe.Split('\n');
        // With nk=1 each line holds a section name and its values: the two streams first, then the
        // format line carrying the duration.
        Assert.Equal(new[] { "stream|h264|320", "stream|aac" }, lines.Take(2));
        // FFmpeg records from its start, one second before StartAsync returns.
        Assert.InRange(double.Parse(lines[2].Split('|')[1], System.Globalization.CultureInfo.InvariantCulture), 3, 4.5);
        var (_, volume) = await FFmpegTools.RunAsync("ffmpeg", $"-hide_banner -i \"{file}\" -af volumedetect -vn -f null -", default);
        // The mixed sources must reach the audio track as sound rather than silence.
        Assert.DoesNotContain("max_volume: -91", volume);
    }

    [Fact]
    public async Task FfmpegQuittingAtOnceGivesItsMessageAndLeavesNothingRunning()
    {
        var dir = TestEnv.Fresh();
        var recorder = new Recorder();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            recorder.StartAsync(Settings(dir, 100000), false, new Progress<string>(), () => false));
        Assert.StartsWith("FFmpeg s'est arrêté : ", ex.Message);
        Assert.Contains("outside the screen", ex.Message);
        // A failed start disposes and clears the engine as well as leaving no process behind.
        Assert.Null(recorder.Engine);
        Assert.Empty(Process.GetProcessesByName("ffmpeg"));
    }
}
