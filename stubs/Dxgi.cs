// Stand-in for Vortice.DXGI (net48 build only; net8.0-windows uses the real package).
// It holds just the members that CaptureSource calls and reports no adapter, as a machine
// without DXGI does, so CaptureSource falls back to gdigrab.
using System.Drawing;

namespace SharpGen.Runtime
{
    public readonly record struct Result(int Code)
    {
        public bool Success => Code >= 0;
    }
}

namespace Vortice.DXGI
{
    using SharpGen.Runtime;

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1, new() => new();
    }

    public class IDXGIFactory1 : IDisposable
    {
        // DXGI_ERROR_NOT_FOUND: no adapter at this index.
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = null!;
            return new Result(unchecked((int)0x887A0002));
        }

        public void Dispose() { }
    }

    public sealed class IDXGIAdapter1 : IDisposable
    {
        public Result EnumOutputs(uint index, out IDXGIOutput output)
        {
            output = null!;
            return new Result(unchecked((int)0x887A0002));
        }

        public void Dispose() { }
    }

    public sealed class IDXGIOutput : IDisposable
    {
        public OutputDescription Description => default;
        public void Dispose() { }
    }

    public struct OutputDescription
    {
        public Rectangle DesktopCoordinates;
    }
}
