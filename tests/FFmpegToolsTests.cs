/*
 * Tests how FFmpeg is found and run. An ffmpeg found on PATH is used without asking and yields
 * libx264. RunAsync returns the exit code and text. A refused download throws at once, and a
 * broken binary in the tools folder is rejected with its stderr.
 */
using System.Diagnostics;
using Xunit;

namespace TaldaRix.Tests;

public class FFmpegToolsTests
{
    [Fact]
    public async Task FoundFfmpegIsTestedAndLibx264Picked()
    {
        TestEnv.Fresh();
        // The callback throws, so the test fails if EnsureAsync asks about downloading.
        var ffmpeg = await FFmpegTools.EnsureAsync(new Progress<string>(), () => throw new Exception("question posée"), default);
        Assert.Equal(Path.Combine(TestEnv.Stubs, "ffmpeg.exe"), ffmpeg);
        Assert.Equal("libx264", (await FFmpegTools.DetectEncoderAsync(ffmpeg, default)).Name);
    }

    [Fact]
    public async Task RunAsyncGivesExitCodeAndOutput()
    {
        TestEnv.Fresh();
        var ffmpeg = FFmpegTools.FindExisting()!;
        var (code, text) = await FFmpegTools.RunAsync(ffmpeg, "-hide_banner -version", default);
        Assert.Equal(0, code);
        Assert.Contains("ffmpeg version", text);
        (code, text) = await FFmpegTools.RunAsync(ffmpeg, "-hide_banner -i absent.mp4", default);
        // A missing input gives a non-zero exit code and an error naming the file.
        Assert.NotEqual(0, code);
        Assert.Contains("absent.mp4", text);
    }

    [Fact]
    public void RefusedDownloadThrowsAtOnce()
    {
        TestEnv.Fresh(ffmpeg: false);
        bool asked = false;
        // Thrown by the call itself, before any Task exists.
        var ex = Assert.Throws<InvalidOperationException>(() =>
        {
            // The Task is discarded; the exception must come from the synchronous part of the
            // call.
            _ = FFmpegTools.EnsureAsync(new Progress<string>(), () => { asked = true; return false; }, default);
        });
        Assert.True(asked);
        Assert.Contains("FFmpeg est requis", ex.Message);
    }

    [Fact]
    public async Task BinaryThatFailsItsTestRunIsRefused()
    {
        TestEnv.Fresh(ffmpeg: false);
        var exe = Path.Combine(AppPaths.Tools, "ffmpeg.exe");
        // A shell script that writes to stderr and exits with 3 plays a binary that cannot start.
        File.WriteAllText(exe, "#!/bin/sh\necho DLL manquante >&2\nexit 3\n");
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            FFmpegTools.EnsureAsync(new Progress<string>(), () => false, default));
        Assert.Equal("FFmpeg ne démarre pas (code 3) : DLL manquante", ex.Message);
    }
}
