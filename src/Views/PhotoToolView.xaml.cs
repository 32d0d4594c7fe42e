/*
 * Implements an image tool panel that runs one of five operations on a user-picked image:
 * background removal, JPEG recompression, resizing, PNG-to-SVG tracing or PNG-to-ICO packing. The
 * constructor fixes the operation and its process button. OnPickImage loads the source file and
 * bytes. Each process handler then decodes the file into a Bgra8 SoftwareBitmap, edits the raw
 * pixel array in place or builds a new one, and stores either encoded bytes or SVG text as the
 * single pending result. OnSaveResult writes whichever result is set. SetBusy brackets every
 * handler so the pick and process buttons cannot start overlapping work.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Drametia.Infrastructure;
using System.IO;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Drametia.Views;

public sealed partial class PhotoToolView : UserControl
{
    private readonly PhotoToolMode _mode;
    /// <summary>
    /// Set by the constructor's mode switch to the one button this view processes with. SetBusy
    /// dereferences it on every call, so it must be assigned before any handler runs.
    /// </summary>
    private Button _processButton = null!;

    /// <summary>
    /// The picked file is re-read and re-decoded by every process handler. _sourceBytes is used
    /// only for the size shown in the info texts.
    /// </summary>
    private StorageFile? _sourceFile;
    private byte[]? _sourceBytes;
    /// <summary>
    /// At most one of _resultBytes and _svgText is set after a handler finishes, because each
    /// handler clears the other. OnSaveResult and SetBusy use that to decide what can be saved.
    /// </summary>
    private byte[]? _resultBytes;
    private string? _svgText;
    /// <summary>
    /// File extension for _resultBytes (".png", ".jpg" or ".ico"). It stays empty for SVG results,
    /// whose extension is chosen in OnSaveResult.
    /// </summary>
    private string _resultExt = "";

    /// <summary>
    /// Shows only the panel for the chosen mode and binds its button to _processButton; the titles
    /// and descriptions are the user-facing text.
    /// </summary>
    public PhotoToolView(PhotoToolMode mode)
    {
        InitializeComponent();
        _mode = mode;

        switch (mode)
        {
            case PhotoToolMode.RemoveBackground:
                TitleText.Text = "Quitar fondo";
                DescriptionText.Text =
                    "Detecta el color de fondo desde los bordes, lo elimina y recorta el área vacía resultante " +
                    "para que el fondo desaparezca por completo y el archivo pese menos. El resultado se guarda en PNG.";
                BgPanel.Visibility = Visibility.Visible;
                _processButton = BgRemoveButton;
                break;
            case PhotoToolMode.ReduceSize:
                TitleText.Text = "Reducir tamaño y peso";
                DescriptionText.Text =
                    "Recomprime la imagen a JPEG con la calidad elegida y, opcionalmente, limita el ancho máximo para reducir su peso.";
                ReducePanel.Visibility = Visibility.Visible;
                _processButton = ReduceButton;
                break;
            case PhotoToolMode.Resize:
                TitleText.Text = "Cambiar tamaño";
                DescriptionText.Text =
                    "Cambia las dimensiones de la imagen con interpolación de alta calidad y la guarda en PNG sin pérdida adicional.";
                ResizePanel.Visibility = Visibility.Visible;
                _processButton = ResizeButton;
                break;
            case PhotoToolMode.PngToSvg:
                TitleText.Text = "PNG a SVG";
                DescriptionText.Text =
                    "Convierte un PNG simple (logos, iconos) en un SVG de colores planos. Selecciona una imagen PNG.";
                SvgPanel.Visibility = Visibility.Visible;
                _processButton = SvgConvertButton;
                break;
            case PhotoToolMode.PngToIco:
                TitleText.Text = "PNG a ICO";
                DescriptionText.Text =
                    "Convierte un PNG en un icono .ico multiuso (16–256 px) listo para usar como icono de la ventana y del ejecutable.";
                IcoPanel.Visibility = Visibility.Visible;
                _processButton = IcoConvertButton;
                break;
        }
    }

    /// <summary>
    /// Lets the user choose a source image, then clears every earlier result, so a result made from
    /// a previous file can no longer be saved against the new one.
    /// </summary>
    private async void OnPickImage(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail
        };
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" })
            picker.FileTypeFilter.Add(ext);

        // A WinUI desktop app must give a picker its owner window handle before showing it;
        // App.MainWindow supplies it.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;

        try
        {
            _sourceFile = file;
            _sourceBytes = await ReadAllBytesAsync(file);
            _resultBytes = null;
            _svgText = null;
            _resultExt = "";
            ResultCard.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = false;
            // Size is shown in KB with one decimal, e.g. 153600 bytes gives "150 KB".
            SourceInfoText.Text = $"{file.Name} · {_sourceBytes.Length / 1024.0:0.#} KB";

            var ss = OriginalImage;
            ss.Source = await ImageUtils.ToBitmapImageAsync(_sourceBytes);
            OriginalImage.Visibility = Visibility.Visible;
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error abriendo la imagen.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Makes edge-connected background pixels transparent, then trims the transparent border and
    /// encodes the result as PNG.
    /// </summary>
    private async void OnProcessBackground(object sender, RoutedEventArgs e)
    {
        if (RequireSource() is not { } file) return;
        SetBusy(true, "Quitando el fondo...");
        try
        {
            // Straight alpha keeps the colour bytes independent of alpha, which RemoveBackground's
            // colour distance and the later transparency tests rely on.
            using var decoded = await DecodeAsync(file, BitmapAlphaMode.Straight);
            int w = decoded.PixelWidth, h = decoded.PixelHeight;
            var bytes = GetPixels(decoded);

            // Elimina el color de fondo y recorta el área transparente resultante para que el
            // fondo desaparezca por completo y el archivo pese menos (en lugar de quedar
            // simplemente transparente dentro del mismo lienzo).
            RemoveBackground(bytes, w, h, BgToleranceSlider.Value / 100.0);
            // TrimTransparent returns a new buffer and size; a change in either dimension means
            // the canvas was cropped.
            var (trimmed, tw, th) = ImageUtils.TrimTransparent(bytes, w, h);
            bool cropped = tw != w || th != h;

            // PNG is used because it keeps the alpha channel created above.
            _resultBytes = await EncodePngAsync(trimmed, tw, th);
            _resultExt = ".png";
            _svgText = null;
            await ShowResultImageAsync(_resultBytes);

            // ShowResultImageAsync has just overwritten OutputInfoText, so the crop note has to be
            // appended after that call, not before.
            if (cropped)
                OutputInfoText.Text += $" · Fondo eliminado: recortado de {w}×{h} a {tw}×{th} px";
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error quitando el fondo.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Recompresses to JPEG at the slider quality and downsizes only when a positive max width
    /// smaller than the image is given.
    /// </summary>
    private async void OnProcessReduce(object sender, RoutedEventArgs e)
    {
        if (RequireSource() is not { } file) return;
        SetBusy(true, "Comprimiendo...");
        try
        {
            uint? maxWidth = null;
            // Text that is empty, non-numeric, zero or negative leaves maxWidth null, which keeps
            // the original width.
            if (int.TryParse(MaxWidthBox.Text, out int mw) && mw > 0) maxWidth = (uint)mw;

            using var decoded = await DecodeAsync(file, BitmapAlphaMode.Straight);
            SoftwareBitmap output;
            if (maxWidth is { } mxv && mxv < decoded.PixelWidth)
            {
                // The height keeps the aspect ratio and is never below 1, e.g. 4000×3000 with max
                // 1200 gives 1200×900.
                int newHeight = (int)Math.Max(1, Math.Round(mxv * (double)decoded.PixelHeight / decoded.PixelWidth));
                output = await DecodeResizedAsync(file, mxv, (uint)newHeight, BitmapAlphaMode.Straight);
            }
            else
            {
                // Here output is the same object as decoded, which the using statement disposes
                // when the method ends.
                output = decoded;
            }

            int w = output.PixelWidth, h = output.PixelHeight;
            var bytes = GetPixels(output);
            // Must run before encoding, since the JPEG encoder below is told to ignore alpha;
            // without it transparent areas would take on whatever colour bytes they hold.
            FlattenOnWhite(bytes); // JPEG no admite transparencia.

            _resultBytes = await EncodeJpegAsync(bytes, w, h, QualitySlider.Value / 100.0);
            _resultExt = ".jpg";
            _svgText = null;
            await ShowResultImageAsync(_resultBytes);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error comprimiendo la imagen.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Resizes to the requested dimensions with Fant interpolation and encodes the result as PNG.
    /// </summary>
    private async void OnProcessResize(object sender, RoutedEventArgs e)
    {
        if (RequireSource() is not { } file) return;
        SetBusy(true, "Cambiando el tamaño...");
        try
        {
            // The natural size is needed only to work out the missing dimension when the aspect
            // ratio is kept.
            using var natural = await DecodeAsync(file, BitmapAlphaMode.Straight);
            uint? reqW = TryParseUint(ResizeWidthBox.Text);
            uint? reqH = TryParseUint(ResizeHeightBox.Text);
            bool keep = KeepAspectBox.IsChecked == true;
            if (reqW == null && reqH == null)
            {
                StatusText.Text = "Indica al menos el ancho o el alto.";
                return;
            }

            // When both values are given the width wins and the height is recomputed, e.g.
            // 1920×1080 with width 960 gives 960×540. With only a height of 540 the width becomes
            // 960.
            if (keep)
            {
                if (reqW is { } rwv)
                    reqH = (uint)Math.Max(1, Math.Round(rwv * (double)natural.PixelHeight / natural.PixelWidth));
                else
                    reqW = (uint)Math.Max(1, Math.Round(reqH!.Value * (double)natural.PixelWidth / natural.PixelHeight));
            }
            else if (reqW == null || reqH == null)
            {
                StatusText.Text = "Con la proporción desactivada indica ancho y alto.";
                return;
            }

            // The decoder scales directly while decoding, so the full-size bitmap is not resampled
            // a second time.
            using var resized = await DecodeResizedAsync(file, reqW!.Value, reqH!.Value, BitmapAlphaMode.Straight);
            _resultBytes = await EncodePngAsync(GetPixels(resized), resized.PixelWidth, resized.PixelHeight);
            _resultExt = ".png";
            _svgText = null;
            await ShowResultImageAsync(_resultBytes);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error cambiando el tamaño.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Builds a multi-size ICO from the decoded image, optionally trimming transparent margins
    /// first, and previews the 256 px frame.
    /// </summary>
    private async void OnProcessIco(object sender, RoutedEventArgs e)
    {
        if (RequireSource() is not { } file) return;
        SetBusy(true, "Convirtiendo a ICO...");
        try
        {
            using var decoded = await DecodeAsync(file, BitmapAlphaMode.Straight);
            int w = decoded.PixelWidth, h = decoded.PixelHeight;
            // The product is computed as long so very large dimensions cannot overflow int before
            // the comparison.
            if ((long)w * h > 30_000_000)
            {
                StatusText.Text = "La imagen es demasiado grande. Usa una más pequeña.";
                return;
            }

            byte[] pixels = GetPixels(decoded);
            if (TrimTransparentBox.IsChecked == true)
            {
                (pixels, w, h) = ImageUtils.TrimTransparent(pixels, w, h);
            }

            // With all sizes checked, seven frames are written; otherwise only the 256 px frame
            // is.
            int[] sizes = IncludeAllSizesBox.IsChecked == true ? new[] { 16, 24, 32, 48, 64, 128, 256 } : new[] { 256 };
            _resultBytes = await BuildIcoAsync(pixels, w, h, sizes);
            _resultExt = ".ico";
            _svgText = null;

            // Vista previa: mayor resolución (256 px) reescalada.
            byte[] preview = await EncodePngAsync(ScaleToSquare(pixels, w, h, 256), 256, 256);
            // The ICO bytes are not a format the image control shows, so a separate PNG preview is
            // passed while the size statistics still use the ICO bytes.
            await ShowResultImageAsync(_resultBytes, preview);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error convirtiendo a ICO.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Traces a PNG into flat-colour SVG rectangles. The result is text, so _resultBytes is cleared
    /// and _svgText is set.
    /// </summary>
    private async void OnProcessSvg(object sender, RoutedEventArgs e)
    {
        if (RequireSource() is not { } file) return;
        // Only the file extension is checked, and this happens before SetBusy, so a rejected file
        // never disables the buttons.
        if (!file.FileType.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "La conversión a SVG requiere una imagen PNG.";
            return;
        }
        SetBusy(true, "Vectorizando...");
        try
        {
            // Colour management is turned off so ToSvg sees the exact stored pixel colours;
            // converted colours would split flat areas into many near-identical colours.
            using var decoded = await DecodeAsync(file, BitmapAlphaMode.Straight, colorManage: false);
            int w = decoded.PixelWidth, h = decoded.PixelHeight;
            // The pixel cap bounds the ids array and the number of rectangles ToSvg may produce.
            if (w * h > 4_000_000)
            {
                StatusText.Text = "La imagen es demasiado grande para vectorizar. Reduce su tamaño primero.";
                return;
            }
            var bytes = GetPixels(decoded);
            var svg = ToSvg(bytes, w, h);
            _svgText = svg;
            _resultBytes = null;
            _resultExt = "";
            await ShowResultSvgAsync(svg);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error vectorizando la imagen.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Saves whichever result is pending. SVG text is checked first; the handlers keep only one of
    /// the two set.
    /// </summary>
    private async void OnSaveResult(object sender, RoutedEventArgs e)
    {
        if (_resultBytes == null && _svgText == null) return;

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        if (_svgText != null)
        {
            picker.SuggestedFileName = "imagen";
            picker.DefaultFileExtension = ".svg";
            picker.FileTypeChoices.Add("SVG", new List<string> { ".svg" });
        }
        else
        {
            // Binary results take the source file's base name; SVG always suggests a fixed name.
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(_sourceFile?.Name ?? "imagen");
            picker.DefaultFileExtension = _resultExt;
            // The type label follows _resultExt, and any extension other than .jpg or .ico is
            // labelled PNG.
            picker.FileTypeChoices.Add((_resultExt == ".jpg" ? "JPEG" : _resultExt == ".ico" ? "ICO" : "PNG"), new List<string> { _resultExt });
        }

        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        var dest = await picker.PickSaveFileAsync();
        if (dest == null) return;

        try
        {
            if (_svgText != null)
                await FileIO.WriteTextAsync(dest, _svgText);
            else if (_resultBytes != null)
                await FileIO.WriteBytesAsync(dest, _resultBytes);

            StatusText.Text = "Guardado en " + dest.Name;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error guardando la imagen.", ex);
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private StorageFile? RequireSource()
    {
        // Returns null and tells the user to pick an image when none has been chosen, so each
        // handler can stop with a single pattern test.
        if (_sourceFile == null)
        {
            StatusText.Text = "Primero selecciona una imagen.";
            return null;
        }
        return _sourceFile;
    }

    /// <summary>
    /// Disables picking and processing while work runs. Save is re-enabled only when not busy and a
    /// result exists. Status text is replaced by the message while busy and cleared when idle.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        PickButton.IsEnabled = !busy;
        _processButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy && (_resultBytes != null || _svgText != null);
        StatusText.Text = busy ? (message ?? "") : "";
    }

    /// <summary>
    /// Shows previewBytes when given, else bytes, but always measures the saved bytes against the
    /// source size.
    /// </summary>
    private async Task ShowResultImageAsync(byte[] bytes, byte[]? previewBytes = null)
    {
        ResultImage.Source = await ImageUtils.ToBitmapImageAsync(previewBytes ?? bytes);
        ResultImage.Visibility = Visibility.Visible;
        SvgOutputText.Visibility = Visibility.Collapsed;
        ResultCard.Visibility = Visibility.Visible;
        SaveButton.IsEnabled = true;

        int before = _sourceBytes?.Length ?? 0;
        int after = bytes.Length;
        // A reduction percentage appears only when the result is smaller, e.g. 204800 bytes to
        // 51200 bytes gives 0.75, shown as "75% menor". Equal or larger results show just the two
        // sizes.
        double pct = before > 0 && after < before ? (double)(before - after) / before : 0;
        OutputInfoText.Text = pct > 0
            ? $"Original: {before / 1024.0:0.#} KB · Resultado: {after / 1024.0:0.#} KB ({pct * 100:0.#}% menor)"
            : $"Original: {before / 1024.0:0.#} KB · Resultado: {after / 1024.0:0.#} KB";
    }

    private async Task ShowResultSvgAsync(string svg)
    {
        ResultImage.Source = await ToSvgImageSourceAsync(svg);
        ResultImage.Visibility = Visibility.Visible;
        SvgOutputText.Text = svg;
        SvgOutputText.Visibility = Visibility.Visible;
        ResultCard.Visibility = Visibility.Visible;
        SaveButton.IsEnabled = true;
        OutputInfoText.Text = $"SVG generado · {svg.Length / 1024.0:0.#} KB de texto";
    }

    /// <summary>
    /// Reads the whole file into memory through ReadAllAsync.
    /// </summary>
    private static async Task<byte[]> ReadAllBytesAsync(StorageFile file)
    {
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        return await ReadAllAsync(stream);
    }

    private static async Task<byte[]> ReadAllAsync(Windows.Storage.Streams.IRandomAccessStream stream)
    {
        // Reading from position 0 returns the full content even when the stream's current position
        // is at its end, as it is right after an encoder flush.
        using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
        // The stream size is cast to uint, the type DataReader.LoadAsync takes.
        await reader.LoadAsync((uint)stream.Size);
        var bytes = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Renders the SVG text for preview by rasterising it at 1000×1000 pixels.
    /// </summary>
    private static async Task<SvgImageSource> ToSvgImageSourceAsync(string svg)
    {
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(svg));
        using var stream = ms.AsRandomAccessStream();
        var source = new SvgImageSource();
        source.RasterizePixelWidth = 1000;
        source.RasterizePixelHeight = 1000;
        await source.SetSourceAsync(stream);
        return source;
    }

    /// <summary>
    /// Decodes to Bgra8 with the given alpha mode. With colorManage false it also ignores EXIF
    /// orientation and skips colour conversion, returning the stored pixels unchanged.
    /// </summary>
    private static async Task<SoftwareBitmap> DecodeAsync(StorageFile file, BitmapAlphaMode alphaMode, bool colorManage = true)
    {
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        if (colorManage)
            return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, alphaMode);
        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, alphaMode, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
    }

    /// <summary>
    /// Decodes and scales in one step with Fant interpolation, without colour management.
    /// </summary>
    private static async Task<SoftwareBitmap> DecodeResizedAsync(StorageFile file, uint width, uint height, BitmapAlphaMode alphaMode)
    {
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // width/height son de la imagen ya orientada (como DecodeAsync); el escalado se define antes del giro EXIF.
        bool rotated = decoder.OrientedPixelWidth != decoder.PixelWidth;
        var transform = new BitmapTransform
        {
            ScaledWidth = rotated ? height : width,
            ScaledHeight = rotated ? width : height,
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, alphaMode, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
    }

    /// <summary>
    /// Copies the bitmap into a new tightly packed array of width×height×4 bytes in B, G, R, A
    /// order, which every pixel routine in this view indexes directly.
    /// </summary>
    private static byte[] GetPixels(SoftwareBitmap bitmap)
    {
        var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(bytes.AsBuffer());
        return bytes;
    }

    /// <summary>
    /// Encodes straight-alpha Bgra8 pixels as PNG at 96 DPI in memory and returns the bytes.
    /// </summary>
    private static async Task<byte[]> EncodePngAsync(byte[] pixels, int width, int height)
    {
        using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ms);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        return await ReadAllAsync(ms);
    }

    /// <summary>
    /// Encodes Bgra8 pixels as JPEG. The quality is a 0–1 float passed as the encoder's
    /// ImageQuality property, so slider 85 becomes 0.85.
    /// </summary>
    private static async Task<byte[]> EncodeJpegAsync(byte[] pixels, int width, int height, double quality)
    {
        using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms);
        var props = new Windows.Graphics.Imaging.BitmapPropertySet
        {
            { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue((float)quality, Windows.Foundation.PropertyType.Single) }
        };
        await encoder.BitmapProperties.SetPropertiesAsync(props);
        // Alpha is ignored here, which is why callers flatten transparency first.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        return await ReadAllAsync(ms);
    }

    /// <summary>
    /// Writes an ICO container whose frames are PNG-encoded squares of each requested size. The
    /// layout is a 6-byte header, one 16-byte directory entry per frame, then the PNG data in the
    /// same order.
    /// </summary>
    private static async Task<byte[]> BuildIcoAsync(byte[] source, int sw, int sh, int[] sizes)
    {
        // Cada imagen embebida es un PNG con transparencia (formato admitido desde Windows Vista).
        var frames = new List<(int Size, byte[] Png)>();
        foreach (var size in sizes)
        {
            var scaled = ScaleToSquare(source, sw, sh, size);
            frames.Add((size, await EncodePngAsync(scaled, size, size)));
        }

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Header: a reserved zero, type 1 for an icon, then the frame count.
        bw.Write((ushort)0);
        bw.Write((ushort)1);
        bw.Write((ushort)frames.Count);

        // The first image starts after the header and directory, e.g. 7 frames give 6 + 112 = 118.
        // Each entry's offset then advances by the previous PNG length.
        int offset = 6 + 16 * frames.Count;
        foreach (var f in frames)
        {
            // A width or height byte can hold at most 255, so 256 px is written as 0.
            bw.Write((byte)(f.Size >= 256 ? 0 : f.Size));
            bw.Write((byte)(f.Size >= 256 ? 0 : f.Size));
            bw.Write((byte)0);
            bw.Write((byte)0);
            // One colour plane and 32 bits per pixel, matching the RGBA PNG data.
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            bw.Write((uint)f.Png.Length);
            bw.Write((uint)offset);
            offset += f.Png.Length;
        }

        foreach (var f in frames)
            bw.Write(f.Png);
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Redimensiona a un cuadrado de <paramref name="size"/> px con interpolación
    /// bilineal, conservando la transparencia y dejando los bordes libres.</summary>
    private static byte[] ScaleToSquare(byte[] src, int sw, int sh, int size)
    {
        var dst = new byte[size * size * 4];

        // The image is fitted inside the square and centred, e.g. 200×100 into 32 gives scale
        // 0.16, a 32×16 image and offY 8. The bands outside stay zero, which is fully transparent.
        double scale = Math.Min((double)size / sw, (double)size / sh);
        int rw = Math.Max(1, (int)Math.Round(sw * scale));
        int rh = Math.Max(1, (int)Math.Round(sh * scale));
        int offX = (size - rw) / 2;
        int offY = (size - rh) / 2;

        for (int y = 0; y < rh; y++)
        {
            // Maps destination pixel centres to source coordinates, so each output pixel samples
            // the matching area centre rather than its top-left corner.
            double v = ((y + 0.5) * sh / rh) - 0.5;
            for (int x = 0; x < rw; x++)
            {
                double u = ((x + 0.5) * sw / rw) - 0.5;
                var (b, g, r, a) = SampleBilinear(src, sw, sh, u, v);

                int o = ((offY + y) * size + offX + x) * 4;
                dst[o] = b;
                dst[o + 1] = g;
                dst[o + 2] = r;
                dst[o + 3] = a;
            }
        }
        return dst;
    }

    /// <summary>
    /// Returns a bilinear sample weighted by alpha, so fully transparent neighbours add no colour.
    /// Coordinates outside the image are clamped to the nearest edge pixel.
    /// </summary>
    private static (byte B, byte G, byte R, byte A) SampleBilinear(byte[] src, int sw, int sh, double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        if (x0 < 0) x0 = 0;
        if (x0 >= sw) x0 = sw - 1;
        if (y0 < 0) y0 = 0;
        if (y0 >= sh) y0 = sh - 1;
        int x1 = Math.Min(x0 + 1, sw - 1);
        int y1 = Math.Min(y0 + 1, sh - 1);
        double fx = Math.Clamp(x - x0, 0, 1), fy = Math.Clamp(y - y0, 0, 1);

        int i00 = (y0 * sw + x0) * 4, i10 = (y0 * sw + x1) * 4;
        int i01 = (y1 * sw + x0) * 4, i11 = (y1 * sw + x1) * 4;

        double w00 = (1 - fx) * (1 - fy), w10 = fx * (1 - fy), w01 = (1 - fx) * fy, w11 = fx * fy;

        double pr = 0, pg = 0, pb = 0, pa = 0;
        // Colour is summed premultiplied by alpha and later divided by the total alpha. Mixing
        // opaque red half-and-half with transparent black gives alpha 128 but red 255, not a
        // darkened 128.
        void Accumulate(int i, double weight)
        {
            double a = src[i + 3] * weight;
            pa += a;
            pr += src[i + 2] * a;
            pg += src[i + 1] * a;
            pb += src[i] * a;
        }
        Accumulate(i00, w00); Accumulate(i10, w10); Accumulate(i01, w01); Accumulate(i11, w11);

        byte A = (byte)Math.Clamp((int)Math.Round(pa), 0, 255);
        // A zero total alpha has no meaningful colour, and returning early also avoids dividing by
        // zero.
        if (A == 0)
            return (0, 0, 0, 0);

        byte R = (byte)Math.Clamp((int)Math.Round(pr / pa), 0, 255);
        byte G = (byte)Math.Clamp((int)Math.Round(pg / pa), 0, 255);
        byte B = (byte)Math.Clamp((int)Math.Round(pb / pa), 0, 255);
        return (B, G, R, A);
    }

    /// <summary>
    /// Blends every non-opaque pixel over white and sets alpha to 255, e.g. a black pixel with
    /// alpha 128 becomes (0·128 + 255·127)/255 = 127 in each channel.
    /// </summary>
    private static void FlattenOnWhite(byte[] px)
    {
        // Para JPEG: elimina el alfa mezclando sobre blanco.
        for (int i = 0; i < px.Length; i += 4)
        {
            int a = px[i + 3];
            if (a == 255) continue;
            px[i + 0] = (byte)((px[i + 0] * a + 255 * (255 - a)) / 255);
            px[i + 1] = (byte)((px[i + 1] * a + 255 * (255 - a)) / 255);
            px[i + 2] = (byte)((px[i + 2] * a + 255 * (255 - a)) / 255);
            px[i + 3] = 255;
        }
    }

    private static uint? TryParseUint(string text)
        => int.TryParse(text, out int v) && v > 0 ? (uint)v : null;

    /// <summary>Elimina el color de fondo a partir de los bordes de la imagen y hace
    /// transparente todo píxel conectado (vecino directo y con un color similar al fondo).</summary>
    private static void RemoveBackground(byte[] px, int w, int h, double tolerance)
    {
        // Tolerancia euclídea: se escala el control deslizante a la máxima distancia
        // posible RGB para que el 0% apenas detecte nada y el 100% detecte casi todo.
        double tol = tolerance * Math.Sqrt(3) * 255;

        // 1) Encontrar el color de fondo: color RGB más frecuente en el borde de la imagen.
        var hist = new Dictionary<int, long>();
        // Bright edge colours are grouped into 32 levels per channel (15-bit keys), and the exact
        // sums per group are kept so the chosen background colour is the average of real pixels,
        // not a bucket corner.
        var sums = new Dictionary<int, (long R, long G, long B, long Count)>();
        void AddEdge(int x, int y)
        {
            int o = (y * w + x) * 4;
            if (px[o + 3] < 16) return; // ignora píxeles ya transparentes en el borde
            int key = ((px[o] >> 3) << 10) | ((px[o + 1] >> 3) << 5) | (px[o + 2] >> 3);
            hist.TryGetValue(key, out long c);
            hist[key] = c + 1;
            (long R, long G, long B, long Count) t = sums.TryGetValue(key, out var s) ? s : (0L, 0L, 0L, 0L);
            t.R += px[o]; t.G += px[o + 1]; t.B += px[o + 2]; t.Count++;
            sums[key] = t;
        }
        // Both loops visit the four corners, so each corner pixel is counted twice.
        for (int x = 0; x < w; x++) { AddEdge(x, 0); AddEdge(x, h - 1); }
        for (int y = 0; y < h; y++) { AddEdge(0, y); AddEdge(w - 1, y); }

        long maxCount = -1; int bestKey = 0;
        foreach (var kv in hist)
            if (kv.Value > maxCount) { maxCount = kv.Value; bestKey = kv.Key; }
        // If every edge pixel is nearly transparent, no histogram entry exists and the image is
        // left unchanged.
        if (maxCount <= 0) return;

        var best = sums[bestKey];
        // br, bg and bb hold the averages of each pixel's first, second and third bytes; the
        // distance test below compares the same byte positions.
        int br = (int)(best.R / best.Count);
        int bg = (int)(best.G / best.Count);
        int bb = (int)(best.B / best.Count);
        // The distance is compared squared, so no square root is needed per pixel, e.g. a 10%
        // slider gives tol ≈ 44.17 and a threshold of 1951.
        long thresholdSq = (long)Math.Ceiling(tol * tol);

        // 2) Relleno por inundación iterativo desde todos los píxeles del borde.
        var visited = new bool[w * h];
        var stack = new Stack<int>();
        // A pixel is accepted once at most: it is marked visited before being pushed. Nearly
        // transparent pixels and pixels too far from the background colour stop the fill, so
        // similar colours enclosed by the subject are kept.
        var ok = new Func<int, int, bool>((x, y) =>
        {
            int i = y * w + x;
            if (visited[i]) return false;
            int pi = i * 4;
            if (px[pi + 3] < 16) return false; // ya transparente
            int dr = px[pi] - br, dg = px[pi + 1] - bg, db = px[pi + 2] - bb;
            if (dr * dr + dg * dg + db * db > thresholdSq) return false;
            visited[i] = true;
            stack.Push(i);
            return true;
        });
        for (int x = 0; x < w; x++) { ok(x, 0); ok(x, h - 1); }
        for (int y = 0; y < h; y++) { ok(0, y); ok(w - 1, y); }

        // An explicit stack replaces recursion, so large connected backgrounds cannot overflow the
        // call stack.
        while (stack.Count > 0)
        {
            int cur = stack.Pop();
            int x = cur % w, y = cur / w;
            int so = cur * 4;
            // Each popped pixel is cleared to fully transparent black before its four direct
            // neighbours are tested.
            px[so] = px[so + 1] = px[so + 2] = px[so + 3] = 0; // transparente

            if (x > 0) ok(x - 1, y);
            if (x < w - 1) ok(x + 1, y);
            if (y > 0) ok(x, y - 1);
            if (y < h - 1) ok(x, y + 1);
        }
    }

    /// <summary>
    /// Maps every opaque pixel to an exact-colour index and merges equal runs into rectangles. Each
    /// rectangle becomes an SVG rect, grouped by fill colour.
    /// </summary>
    private static string ToSvg(byte[] px, int w, int h)
    {
        // Colores opacos distintos.
        var colorIndex = new Dictionary<int, int>();
        var colors = new List<(byte R, byte G, byte B)>();
        int[] ids = new int[w * h];
        for (int i = 0; i < w * h; i++)
        {
            int o = i * 4;
            // Pixels with alpha under 128 are marked -1 and produce no shape, so partial
            // transparency becomes either fully in or fully out.
            if (px[o + 3] < 128) { ids[i] = -1; continue; }
            int key = (px[o] << 16) | (px[o + 1] << 8) | px[o + 2];
            if (!colorIndex.TryGetValue(key, out int ci))
            {
                ci = colors.Count;
                colorIndex[key] = ci;
                colors.Add((px[o + 2], px[o + 1], px[o])); // los píxeles son BGRA
            }
            ids[i] = ci;
        }

        // Fusiona tramos horizontales adyacentes del mismo color opaco en rectángulos.
        var all = new List<(int X, int Y, int W, int H, int Color)>();
        // A run extends the rectangle above it only when the colour, start column and width all
        // match exactly. A 3×2 block of one colour therefore becomes a single 3-wide, 2-high rect,
        // while runs of different widths start new ones.
        var prevRects = new Dictionary<(int C, int X, int W), int>();
        for (int y = 0; y < h; y++)
        {
            var rects = new Dictionary<(int C, int X, int W), int>();
            int x = 0;
            while (x < w)
            {
                int color = ids[y * w + x];
                if (color < 0) { x++; continue; }
                int start = x;
                while (x < w && ids[y * w + x] == color) x++;
                int rw = x - start;
                var key = (color, start, rw);
                if (prevRects.TryGetValue(key, out int idx))
                {
                    all[idx] = (all[idx].X, all[idx].Y, all[idx].W, all[idx].H + 1, all[idx].Color);
                    rects[key] = idx;
                }
                else
                {
                    all.Add((start, y, rw, 1, color));
                    rects[key] = all.Count - 1;
                }
            }
            // Only the runs of the row just finished are kept, so a rectangle ends as soon as a
            // row lacks an identical run.
            prevRects = rects;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\" viewBox=\"0 0 {w} {h}\">");
        // Colour indices follow the order in which colours are first met in the scan, so the
        // groups appear in that order.
        foreach (var group in all.GroupBy(r => r.Color).OrderBy(g => g.Key))
        {
            var c = colors[group.Key];
            sb.Append($"<g fill=\"#{c.R:X2}{c.G:X2}{c.B:X2}\">");
            foreach (var r in group)
                sb.Append($"<rect x=\"{r.X}\" y=\"{r.Y}\" width=\"{r.W}\" height=\"{r.H}\"/>");
            sb.AppendLine("</g>");
        }
        sb.AppendLine("</svg>");
        return sb.ToString();
    }
}
