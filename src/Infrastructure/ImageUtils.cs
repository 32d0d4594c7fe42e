using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Drametia.Infrastructure;

public static class ImageUtils
{
    /// <summary>
    /// Recorta los bordes totalmente transparentes de una imagen BGRA (en fila-mayor, 4 bytes
    /// por píxel). Si la imagen es totalmente transparente, devuelve los datos sin cambios.
    /// </summary>
    public static (byte[] Data, int Width, int Height) TrimTransparent(byte[] src, int w, int h)
    {
        // Pixels with alpha from 0 to 16 inclusive count as transparent.
        const byte Threshold = 16; // alpha por encima del cual un píxel se considera visible

        // The bounds start inverted and stay that way only if no pixel is visible, which the check
        // below detects.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixel (x, y) starts at byte (y * w + x) * 4, and byte 3 of a BGRA pixel is
                // alpha.
                if (src[(y * w + x) * 4 + 3] <= Threshold)
                {
                    continue;
                }

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // Imagen totalmente transparente: se usa tal cual.
        if (maxX < minX || maxY < minY)
        {
            return (src, w, h);
        }

        int cw = maxX - minX + 1;
        int ch = maxY - minY + 1;
        var cropped = new byte[cw * ch * 4];
        for (int y = 0; y < ch; y++)
        {
            // Copies one row. Example: with w = 10, minX = 2, minY = 1 and cw = 5, row 0 reads 20
            // bytes from offset 48.
            System.Buffer.BlockCopy(src, ((minY + y) * w + minX) * 4, cropped, y * cw * 4, cw * 4);
        }

        return (cropped, cw, ch);
    }

    /// <summary>
    /// Decodifica una imagen (PNG/JPG/BMP/GIF), elimina el espacio transparente sobrante y la
    /// recodifica como PNG con los píxeles recortados. Devuelve null si no se puede procesar
    /// (p. ej. SVG), en cuyo caso el llamador emplea la ruta original.
    /// </summary>
    public static async Task<byte[]?> TrimPngAsync(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            using var stream = file.AsRandomAccessStream();

            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Straight alpha on both decode and encode keeps the colour bytes unscaled. EXIF
            // orientation is ignored, so pixels stay as stored.
            var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

            var srcBytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(srcBytes.AsBuffer());
            var (trimmed, cw, ch) = TrimTransparent(srcBytes, bitmap.PixelWidth, bitmap.PixelHeight);
            // Freed once its pixels have been copied out.
            bitmap.Dispose();

            using var out2 = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, out2);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                (uint)cw, (uint)ch, 96, 96, trimmed);
            await encoder.FlushAsync();

            using var reader = new DataReader(out2.GetInputStreamAt(0));
            // The encoded PNG is read back from position 0 in a single load.
            await reader.LoadAsync((uint)out2.Size);
            var result = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(result);
            return result;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"No se pudo recortar el logo '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>Crea un BitmapImage de WinUI a partir de bytes en memoria (PNG/JPG).</summary>
    public static async Task<BitmapImage> ToBitmapImageAsync(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var stream = ms.AsRandomAccessStream();
        var bi = new BitmapImage();
        // Awaited inside the using scope so the stream outlives the decode.
        await bi.SetSourceAsync(stream);
        return bi;
    }
}
