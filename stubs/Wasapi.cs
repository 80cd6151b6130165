// Stand-in for NAudio.Wasapi (net48 build only; net8.0-windows uses the real package).
// Windows' audio devices do not exist here, so each endpoint is a WAV file: render endpoints (what
// loopback captures) are listed in TALDARIX_RENDER_WAV, capture endpoints (microphones) in
// TALDARIX_CAPTURE_WAV, paths separated by the system's path separator. The default endpoint is
// the first listed. A capture plays its file in real time, looping, in the file's own format.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum DeviceState { Active = 1 }

    public sealed class MMDevice(string path)
    {
        public string ID => path;
        public string FriendlyName => Path.GetFileName(path);
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        const int E_NOTFOUND = unchecked((int)0x80070490);

        static IEnumerable<string> Files(DataFlow flow) =>
            (Environment.GetEnvironmentVariable(flow == DataFlow.Render ? "TALDARIX_RENDER_WAV" : "TALDARIX_CAPTURE_WAV") ?? "")
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state) =>
            Files(flow).Select(f => new MMDevice(f)).ToList();

        public MMDevice GetDevice(string id) =>
            Files(DataFlow.Render).Concat(Files(DataFlow.Capture)).Contains(id) ? new MMDevice(id) : throw NotFound();

        internal static MMDevice Default(DataFlow flow) =>
            Files(flow).Select(f => new MMDevice(f)).FirstOrDefault() ?? throw NotFound();

        static COMException NotFound() => new("Élément introuvable", E_NOTFOUND);

        public void Dispose() { }
    }
}

namespace NAudio.Wave
{
    public class WasapiCapture : IWaveIn
    {
        readonly WaveFileReader _reader;
        Thread? _thread;
        volatile bool _stop;

        public WasapiCapture() : this(MMDeviceEnumerator.Default(DataFlow.Capture)) { }

        public WasapiCapture(MMDevice device)
        {
            _reader = new WaveFileReader(device.ID);
            WaveFormat = _reader.WaveFormat;
        }

        public WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "WasapiStandIn" };
            _thread.Start();
        }

        public void StopRecording() => _stop = true;

        // Hands out what is due by the clock, in blocks of about 10 ms.
        void Run()
        {
            Exception? error = null;
            try
            {
                var fmt = _reader.WaveFormat;
                var buf = new byte[Math.Max(1, fmt.AverageBytesPerSecond / 100 / fmt.BlockAlign) * fmt.BlockAlign];
                var sw = Stopwatch.StartNew();
                long sent = 0;
                while (!_stop)
                {
                    while (!_stop && sent + buf.Length <= sw.Elapsed.TotalSeconds * fmt.AverageBytesPerSecond)
                    {
                        int n = _reader.Read(buf, 0, buf.Length);
                        if (n == 0) { _reader.Position = 0; break; }
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buf, n));
                        sent += n;
                    }
                    Thread.Sleep(5);
                }
            }
            catch (Exception e) { error = e; }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
            _reader.Dispose();
        }
    }

    public sealed class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture() : base(MMDeviceEnumerator.Default(DataFlow.Render)) { }
        public WasapiLoopbackCapture(MMDevice device) : base(device) { }
    }
}
