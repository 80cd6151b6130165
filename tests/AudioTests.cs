/*
 * Tests the audio engine against WAV-file endpoints. It checks the channel and gain adapters on
 * synthetic frames, mixing two devices with their gains and then live mute, falling back from an
 * unknown microphone to the default, and producing silence with warnings when no endpoint exists.
 */
using NAudio.Wave;
using Xunit;

namespace TaldaRix.Tests;

public class AudioTests
{
    /// <summary>Frame index plus 0.1 per channel, as AudioEngineSelfTest's source.</summary>
    sealed class Frames(int ch) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, ch);
        public int Read(float[] b, int o, int n)
        {
            // For six channels, index i=7 gives frame 1 plus 0.1, which is 1.1. i counts from the
            // start of each Read, so every call restarts at frame 0.
            for (int i = 0; i < n; i++) b[o + i] = i / ch + i % ch * 0.1f;
            return n;
        }
    }

    /// <summary>
    /// Reinterprets the written bytes as 32-bit floats; trailing bytes short of 4 are dropped.
    /// </summary>
    static float[] Samples(MemoryStream m)
    {
        var b = m.ToArray();
        var f = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, f, 0, b.Length);
        return f;
    }

    [Fact]
    public void SelfCheckAdaptersKeepChannelsAndReadGainLive()
    {
        AudioEngineSelfTest.Run();
        var buf = new float[6];
        Assert.Equal(6, new AudioEngine.StereoSampleProvider(new Frames(1)).Read(buf, 0, 6));
        Assert.Equal(new[] { 0f, 0f, 1f, 1f, 2f, 2f }, buf);
        // Six input channels keep only their first two per frame, giving 0, 0.1, 1, 1.1, 2 and
        // 2.1.
        new AudioEngine.StereoSampleProvider(new Frames(6)).Read(buf, 0, 6);
        Assert.Equal(new[] { 0f, 0.1f, 1f, 1 + 0.1f, 2f, 2 + 0.1f }, buf);

        float g = 0.5f;
        // The gain delegate is called on each Read, so changing g to 2 takes effect on the next
        // read.
        var gain = new AudioEngine.GainSampleProvider(new Frames(1), () => g);
        gain.Read(buf, 0, 3);
        Assert.Equal(new[] { 0f, 0.5f, 1f }, buf.Take(3));
        g = 2f;
        gain.Read(buf, 0, 3);
        Assert.Equal(new[] { 0f, 2f, 4f }, buf.Take(3));
    }

    [Fact]
    public void BothDevicesAreMixedWithTheirGainsThenMuted()
    {
        var dir = TestEnv.Fresh();
        // The microphone is 16-bit mono at 44.1 kHz, so the engine must convert it to the system's
        // 48 kHz float stereo before mixing.
        TestEnv.Endpoints(TestEnv.Wav(dir, "sys.wav", WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), 0.25f),
            TestEnv.Wav(dir, "mic.wav", new WaveFormat(44100, 16, 1), 0.25f));
        MemoryStream before = new(), after = new();
        float peak;
        using (var engine = new AudioEngine(AudioMode.Mixte) { SystemGain = 0.5f, MicGain = 2f, Output = before })
        {
            Thread.Sleep(600);
            engine.Muted = true;
            peak = engine.ReadPeakAndReset();
            // Swapping Output after muting isolates what is written while muted, which must be all
            // zeros.
            engine.Output = after;
            Thread.Sleep(200);
            Assert.Equal(0f, engine.ReadPeakAndReset());
            Assert.Equal("", engine.Warnings);
        }
        // 0.25 × 0.5 + 0.25 × 2
        Assert.InRange(peak, 0.6f, 0.8f);
        var mixed = Samples(before);
        // Checks the third quarter of the samples, well after startup, against the expected 0.625.
        Assert.All(mixed.Skip(mixed.Length / 2).Take(mixed.Length / 4), v => Assert.InRange(v, 0.6f, 0.65f));
        Assert.NotEmpty(Samples(after));
        Assert.All(Samples(after), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void UnknownDeviceFallsBackToTheDefaultWithAWarning()
    {
        var dir = TestEnv.Fresh();
        var first = TestEnv.Wav(dir, "casque.wav", new WaveFormat(48000, 24, 2), 0.5f);
        // There are no render endpoints and two capture endpoints; the first listed is the
        // default.
        TestEnv.Endpoints("", first + Path.PathSeparator + TestEnv.Wav(dir, "webcam.wav", new WaveFormat(16000, 16, 1), 0.1f));
        Assert.Equal(new[] { new AudioDevice(first, "casque.wav") }, AudioEngine.ListDevices(true).Take(1));
        Assert.Equal(new[] { "casque.wav", "webcam.wav" }, AudioEngine.ListDevices(true).Select(d => d.Name));

        var output = new MemoryStream();
        // The missing id falls back to casque.wav, whose constant 0.5 must show up in the output.
        using (var engine = new AudioEngine(AudioMode.Micro, micDeviceId: Path.Combine(dir, "absent.wav")) { Output = output })
        {
            Thread.Sleep(300);
            Assert.Equal("microphone choisi introuvable, périphérique par défaut utilisé. ", engine.Warnings);
        }
        Assert.Contains(Samples(output), v => v > 0.45f);
    }

    [Fact]
    public void NoDeviceAtAllGivesWarningsAndSilence()
    {
        // No endpoints are set, yet the engine must still write zero samples.
        TestEnv.Fresh();
        var output = new MemoryStream();
        using (var engine = new AudioEngine(AudioMode.Mixte) { Output = output })
        {
            Thread.Sleep(300);
            Assert.StartsWith("son système indisponible : ", engine.Warnings);
            Assert.Contains("microphone indisponible : ", engine.Warnings);
        }
        Assert.NotEmpty(Samples(output));
        Assert.All(Samples(output), v => Assert.Equal(0f, v));
    }
}
