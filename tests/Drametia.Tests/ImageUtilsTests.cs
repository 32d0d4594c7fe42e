/*
 * Tests ImageUtils.TrimTransparent on small BGRA buffers: cropping to the visible pixels, and a
 * fully transparent image coming back as is.
 */
using Drametia.Infrastructure;

namespace Drametia.Tests;

public class ImageUtilsTests
{
    /// <summary>
    /// Builds a zeroed w×h BGRA buffer. Each listed pixel gets B=x, G=y, R=200 and the given alpha,
    /// so its source position can be read back after cropping. Index is (y*w+x)*4, so (3,2) in
    /// width 6 lands at 60.
    /// </summary>
    private static byte[] Bgra(int w, int h, params (int X, int Y, byte Alpha)[] pixels)
    {
        var data = new byte[w * h * 4];
        foreach (var (x, y, alpha) in pixels)
        {
            int i = (y * w + x) * 4;
            data[i] = (byte)x; data[i + 1] = (byte)y; data[i + 2] = 200; data[i + 3] = alpha;
        }
        return data;
    }

    [Fact]
    public void TrimTransparent_CropsToTheVisiblePixels_IgnoringNearlyTransparentOnes()
    {
        var src = Bgra(6, 5, (1, 1, 255), (3, 2, 17), (4, 4, 16));

        // Alpha 17 counts as visible and 16 does not, so the crop spans x 1..3 and y 1..2.
        var (data, w, h) = ImageUtils.TrimTransparent(src, 6, 5);

        Assert.Equal((3, 2), (w, h)); // x 1..3, y 1..2; el píxel con alfa 16 no cuenta
        Assert.Equal(new byte[] { 1, 1, 200, 255 }, data[..4]);
        Assert.Equal(new byte[] { 3, 2, 200, 17 }, data.AsSpan(((1 * 3) + 2) * 4, 4).ToArray()); // fila 1, columna 2 del recorte
    }

    [Fact]
    public void TrimTransparent_LeavesAFullyTransparentImageUntouched()
    {
        var src = Bgra(3, 3, (1, 1, 10));
        var (data, w, h) = ImageUtils.TrimTransparent(src, 3, 3);
        // With no pixel visible (alpha 10), the very same array is returned, not a copy.
        Assert.Same(src, data);
        Assert.Equal((3, 3), (w, h));
    }
}
