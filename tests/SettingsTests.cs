/*
 * Checks that AppSettings survives a save and load through the data folder, writes enums by name,
 * falls back to defaults for a missing, malformed or "null" file, and clamps or repairs values in
 * Normalize.
 */
using Xunit;

namespace TaldaRix.Tests;

public class SettingsTests
{
    [Fact]
    public void ChoicesComeBackAfterRestart()
    {
        TestEnv.Fresh();
        var s = AppSettings.Load();
        (s.X, s.Y, s.Width, s.Height, s.Fps, s.Countdown) = (-100, 20, 640, 360, 60, false);
        (s.Quality, s.Audio, s.SystemDeviceId, s.MicDeviceId) = (Quality.Haute, AudioMode.Micro, "sys", "mic");
        (s.SystemGain, s.MicGain, s.OutputFolder) = (0.5f, 1.5f, "/tmp/out");
        s.Save();

        var back = AppSettings.Load();
        // Region rebuilds the rectangle from X, Y, Width and Height.
        Assert.Equal(new System.Drawing.Rectangle(-100, 20, 640, 360), back.Region);
        Assert.Equal((60, false, Quality.Haute, AudioMode.Micro), (back.Fps, back.Countdown, back.Quality, back.Audio));
        Assert.Equal(("sys", "mic", 0.5f, 1.5f, "/tmp/out"), (back.SystemDeviceId, back.MicDeviceId, back.SystemGain, back.MicGain, back.OutputFolder));
        // Les énumérations sont écrites par leur nom.
        var json = File.ReadAllText(AppPaths.SettingsFile);
        Assert.Contains("\"Quality\": \"Haute\"", json);
        Assert.Contains("\"Audio\": \"Micro\"", json);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ pas du json")]
    [InlineData("null")]
    public void MissingBrokenOrNullFileGivesDefaults(string? content)
    {
        TestEnv.Fresh();
        // The null case writes nothing, so the file is simply missing.
        if (content != null) File.WriteAllText(AppPaths.SettingsFile, content);
        var s = AppSettings.Load();
        Assert.Equal((0, 0, 1280, 720, 30, true), (s.X, s.Y, s.Width, s.Height, s.Fps, s.Countdown));
        Assert.Equal((Quality.Normale, AudioMode.Mixte, 1f, 1f), (s.Quality, s.Audio, s.SystemGain, s.MicGain));
        Assert.False(string.IsNullOrEmpty(s.OutputFolder));
    }

    [Fact]
    public void NormalizeRoundsClampsAndRepairs()
    {
        // Expected: width 0 rises to 16, height 17 drops to 16, 500 fps falls to 120, a NaN gain
        // becomes 1, a gain of 3 falls to 2, and a blank folder is replaced.
        var s = new AppSettings { Width = 0, Height = 17, Fps = 500, SystemGain = float.NaN, MicGain = 3f, OutputFolder = " " };
        s.Normalize();
        Assert.Equal((16, 16, 120, 1f, 2f), (s.Width, s.Height, s.Fps, s.SystemGain, s.MicGain));
        Assert.False(string.IsNullOrWhiteSpace(s.OutputFolder));

        // Here 0 fps rises to 1, a negative gain becomes 0, and an infinite gain is reset to 1.
        s = new AppSettings { Fps = 0, SystemGain = -1f, MicGain = float.PositiveInfinity };
        s.Normalize();
        Assert.Equal((1, 0f, 1f), (s.Fps, s.SystemGain, s.MicGain));
        // La zone est ramenée à des dimensions paires sans Normalize.
        Assert.Equal(new System.Drawing.Size(1280, 720), new AppSettings { Width = 1281, Height = 721 }.Region.Size);
    }
}
