/*
 * Constructs the stereo and gain adapters on fake one- and six-channel sources, with no audio
 * hardware, to check only that construction succeeds.
 */
using NAudio.Wave;

namespace TaldaRix;

internal static class AudioEngineSelfTest
{
    /// <summary>Construit les adaptateurs du mix (mono et 6 canaux vers stéréo, gain) sans matériel.</summary>
    public static void Run()
    {
        _ = new AudioEngine.StereoSampleProvider(new Fake(1));
        _ = new AudioEngine.StereoSampleProvider(new Fake(6));
        _ = new AudioEngine.GainSampleProvider(new Fake(1), () => 0.5f);
    }

    sealed class Fake(int ch) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, ch);
        public int Read(float[] b, int o, int n)
        {
            // Interleaved test samples: the frame index plus 0.1 per channel.
            for (int i = 0; i < n; i++) b[o + i] = i / ch + i % ch * 0.1f;
            return n;
        }
    }
}
