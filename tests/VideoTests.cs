/*
 * Checks how quality fills the encoder template, and the gdigrab input built when no display
 * adapter is reported, under a culture whose minus sign is not ASCII.
 */
using System.Drawing;
using System.Globalization;
using Xunit;

namespace TaldaRix.Tests;

public class VideoTests
{
    [Theory]
    [InlineData(Quality.Basse, "-crf 30")]
    [InlineData(Quality.Normale, "-crf 23")]
    [InlineData(Quality.Haute, "-crf 18")]
    public void QualitySetsTheEncoderLevel(Quality q, string expected)
    {
        // The {q} placeholder is replaced by the CRF for each quality: Basse 30, Normale 23, Haute
        // 18.
        var p = new EncoderProfile("libx264", "-c:v libx264 -crf {q} -pix_fmt yuv420p");
        Assert.Equal($"-c:v libx264 {expected} -pix_fmt yuv420p", p.ArgsFor(q));
    }

    [Fact]
    public void WithoutDxgiTheZoneIsGrabbedByGdiInInvariantCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        var odd = (CultureInfo)CultureInfo.GetCultureInfo("fr-FR").Clone();
        // If the offsets were formatted with the current culture, this minus sign would appear
        // instead of the ASCII one expected below.
        odd.NumberFormat.NegativeSign = "\u2212";
        CultureInfo.CurrentCulture = odd;
        try
        {
            var args = CaptureSource.BuildVideoInput(new Rectangle(-1920, -8, 640, 360), 25, forceGdi: false, out bool dda);
            Assert.False(dda);
            Assert.Equal("-f gdigrab -framerate 25 -offset_x -1920 -offset_y -8 -video_size 640x360 -draw_mouse 1 -i desktop", args);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
