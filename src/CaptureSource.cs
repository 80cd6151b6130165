/*
 * Builds the FFmpeg input arguments for a screen region. Unless GDI is forced, it walks the
 * outputs of the first DXGI adapter. For the first monitor that fully contains the region, it
 * returns a lavfi ddagrab source with offsets relative to that monitor and frames downloaded from
 * the GPU as bgra. Otherwise it returns a gdigrab desktop source in absolute coordinates, and
 * usesDda reports which of the two was chosen.
 */
using System.Drawing;
using System.Globalization;
using Vortice.DXGI;

namespace TaldaRix;

public static class CaptureSource
{
    /// <summary>Source vidéo FFmpeg: DDA (GPU) si la zone tient dans un écran connu du pilote, sinon gdigrab GDI.</summary>
    public static string BuildVideoInput(Rectangle region, int fps, bool forceGdi, out bool usesDda)
    {
        // The invariant culture keeps the formatted numbers free of locale-specific characters.
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (!forceGdi)
        {
            try
            {
                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                SharpGen.Runtime.Result r = factory.EnumAdapters1(0, out IDXGIAdapter1 adapter);
                if (r.Success && adapter is not null)
                {
                    using (adapter)
                    {
                        // The loop ends when EnumOutputs fails, which is how DXGI reports that
                        // there are no more outputs. A region spanning two monitors matches none
                        // of them.
                        for (uint o = 0; ; o++)
                        {
                            r = adapter.EnumOutputs(o, out IDXGIOutput output);
                            if (!r.Success || output is null) break;
                            using (output)
                            {
                                var bounds = output.Description.DesktopCoordinates;
                                if (region.Left >= bounds.Left && region.Top >= bounds.Top &&
                                    region.Right <= bounds.Right && region.Bottom <= bounds.Bottom)
                                {
                                    usesDda = true;
                                    // A region at (2000, 100) on a monitor whose bounds start at
                                    // (1920, 0), for example, gives offset_x=80 and offset_y=100.
                                    return string.Create(inv, $"-f lavfi -i \"ddagrab=output_idx={o}" +
                                        $":framerate={fps}:offset_x={region.X - bounds.Left}:offset_y={region.Y - bounds.Top}" +
                                        $":video_size={region.Width}x{region.Height}:draw_mouse=1:output_fmt=bgra,hwdownload,format=bgra\"");
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Pilote ou GPU sans capture DXGI: on tombe sur gdigrab.
            }
        }

        usesDda = false;
        return string.Create(inv,
            $"-f gdigrab -framerate {fps} -offset_x {region.X} -offset_y {region.Y} " +
            $"-video_size {region.Width}x{region.Height} -draw_mouse 1 -i desktop");
    }
}
