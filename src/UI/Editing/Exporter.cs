using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelsaNo.Core;

namespace WelsaNo.UI.Editing;

/// <summary>
/// Static helpers for rendering, pixelating, cropping, naming, saving and clipboard export of
/// captured images.
/// </summary>
public static class Exporter
{
    public static BitmapSource Render(FrameworkElement layer, int width, int height)
    {
        // Fixed at 96 DPI, so one device-independent unit maps to one pixel and width and height
        // are pixel counts.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // Forces a layout pass first so the layer renders at its current arranged size rather than
        // a stale one.
        layer.UpdateLayout();
        bmp.Render(layer);
        // Frozen so the result can be shared across threads and kept in undo states without
        // copying.
        bmp.Freeze();
        return bmp;
    }

    public static BitmapSource Pixelate(BitmapSource source, Int32Rect region, int block = 8)
        => PixelateMany(source, new[] { region }, block);

    /// <summary>
    /// Regions are clamped to the image first; when none overlaps it, the source itself is returned
    /// and no copy is made.
    /// </summary>
    public static BitmapSource PixelateMany(BitmapSource source, IEnumerable<Int32Rect> regions, int block = 8)
    {
        var clamped = new List<Int32Rect>();
        foreach (var r in regions)
        {
            var c = ClampToImage(r, source.PixelWidth, source.PixelHeight);
            if (c != null) clamped.Add(c.Value);
        }
        if (clamped.Count == 0) return source;

        var bmp = new WriteableBitmap(source);
        bmp.Lock();
        foreach (var r in clamped) PixelateOne(bmp, r, block);
        // One dirty rect for the whole bitmap covers every region, whichever were changed.
        bmp.AddDirtyRect(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
        bmp.Unlock();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Replaces each block-by-block tile in the region with the average of its pixels. Edge tiles
    /// shrink, so a 20 px wide region with block 8 gets tiles 8, 8 and 4 wide. Alpha is forced to
    /// 255.
    /// </summary>
    private static unsafe void PixelateOne(WriteableBitmap bmp, Int32Rect r, int block)
    {
        byte* buf = (byte*)bmp.BackBuffer;
        int stride = bmp.BackBufferStride;
        for (int by = r.Y; by < r.Y + r.Height; by += block)
            for (int bx = r.X; bx < r.X + r.Width; bx += block)
            {
                int W = Math.Min(block, r.X + r.Width - bx);
                int H = Math.Min(block, r.Y + r.Height - by);
                long sb = 0, sg = 0, sr = 0;
                for (int j = 0; j < H; j++)
                {
                    // Four bytes per pixel in B, G, R, A order; stride can exceed width times
                    // four, so rows are addressed by stride.
                    byte* p = buf + (by + j) * stride + bx * 4;
                    for (int i = 0; i < W; i++)
                    {
                        sb += p[0]; sg += p[1]; sr += p[2];
                        p += 4;
                    }
                }
                // Never zero, because the clamped region is non-empty and each tile is at least 1
                // by 1.
                int n = W * H;
                byte b0 = (byte)(sb / n), g0 = (byte)(sg / n), r0 = (byte)(sr / n);
                for (int j = 0; j < H; j++)
                {
                    byte* p = buf + (by + j) * stride + bx * 4;
                    for (int i = 0; i < W; i++)
                    {
                        p[0] = b0; p[1] = g0; p[2] = r0; p[3] = 255;
                        p += 4;
                    }
                }
            }
    }

    /// <summary>
    /// An empty or fully outside region returns the source unchanged rather than throwing.
    /// </summary>
    public static BitmapSource CropRaster(BitmapSource source, Int32Rect region)
    {
        var clamped = ClampToImage(region, source.PixelWidth, source.PixelHeight);
        if (clamped == null || clamped.Value.Width < 1 || clamped.Value.Height < 1)
            return source;
        var c = new CroppedBitmap(source, clamped.Value);
        c.Freeze();
        return c;
    }

    /// <summary>
    /// Intersects the rectangle with the image bounds; returns null when nothing overlaps. For
    /// example (-5, 10, 20, 20) on a 100x100 image gives (0, 10, 15, 20).
    /// </summary>
    private static Int32Rect? ClampToImage(Int32Rect r, int width, int height)
    {
        int x = Math.Max(0, r.X), y = Math.Max(0, r.Y);
        int right = Math.Min(width, r.X + r.Width), bottom = Math.Min(height, r.Y + r.Height);
        if (right <= x || bottom <= y) return null;
        return new Int32Rect(x, y, right - x, bottom - y);
    }

    public static string BuildSavePath(Settings settings, DateTime now, string suffix = "")
    {
        string folder = settings.EffectiveSaveFolder;
        Directory.CreateDirectory(folder);
        string ext = settings.Format.Equals("jpg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
        string name = settings.FileNamePattern
            .Replace("{yyyy}", now.ToString("yyyy")).Replace("{MM}", now.ToString("MM"))
            .Replace("{dd}", now.ToString("dd")).Replace("{HH}", now.ToString("HH"))
            .Replace("{mm}", now.ToString("mm")).Replace("{ss}", now.ToString("ss"));
        // Braces are kept so the {n} placeholder survives the clean-up of invalid characters.
        foreach (char c in Path.GetInvalidFileNameChars()) if (c is not ('{' or '}')) name = name.Replace(c, '_');
        // The suffix is not appended twice if the pattern already ends with it.
        if (suffix.Length > 0 && !name.EndsWith(suffix, StringComparison.Ordinal)) name += suffix;

        // With {n}, the first free number from 1 is used; without it, a clash adds _2, _3 and so
        // on.
        if (name.Contains("{n}"))
        {
            for (int i = 1; ; i++)
            {
                string p = Path.Combine(folder, name.Replace("{n}", i.ToString()) + ext);
                if (!File.Exists(p)) return p;
            }
        }
        string path = Path.Combine(folder, name + ext);
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{name}_{i}{ext}");
        return path;
    }

    public static void SaveToFile(BitmapSource image, string path, int jpgQuality)
    {
        BitmapEncoder enc;
        // The encoder follows the path's extension, not the settings, so the path built by
        // BuildSavePath decides the format.
        if (Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase))
            enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpgQuality, 1, 100) };
        else
            enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    public static byte[] EncodePng(BitmapSource image)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    // A fresh random id per run, so a well-known token can't be used to forge the mark.
    private static readonly string OwnerToken = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The HRESULT the clipboard reports when another process holds it open.
    /// </summary>
    private const int CLIPBRD_E_CANT_OPEN = unchecked((int)0x800401D0);
    private const string OwnerFormat = "MoCapture.Owner";

    public static bool CopyToClipboard(BitmapSource image)
    {
        // PNG for alpha-aware consumers; CF_DIB for consumers that only read DIB.
        var data = new DataObject();
        // The owner mark is a plain string, and we only ever ask for a string back.
        data.SetData("PNG", new MemoryStream(EncodePng(image)), autoConvert: false);
        // 24-bit DIB drops alpha, so readers that only take DIB get an opaque image.
        data.SetData(DataFormats.Dib, new MemoryStream(EncodeDib24(image)), autoConvert: false);
        data.SetData(OwnerFormat, OwnerToken, autoConvert: false);
        return Put(data);
    }

    public static bool CopyTextToClipboard(string text)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        data.SetData(OwnerFormat, OwnerToken, autoConvert: false);
        return Put(data);
    }

    // The clipboard is open-exclusive and another process may briefly hold it
    // ("Cannot open clipboard"), so retry briefly.
    private static bool Put(DataObject data)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy: true keeps the data on the clipboard after this process exits.
                System.Windows.Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (COMException e) when (e.HResult == CLIPBRD_E_CANT_OPEN)
            {
                Thread.Sleep(50);
            }
            catch (ExternalException)
            {
                Thread.Sleep(50);
            }
        }
        return false;
    }

    /// <summary>True when what's on the clipboard is still ours — the latest copy we did.</summary>
    public static bool ClipboardIsOurs()
    {
        try
        {
            // A mark left by an earlier run never matches, because the token changes each run.
            return System.Windows.Clipboard.ContainsData(OwnerFormat)
                && System.Windows.Clipboard.GetData(OwnerFormat) as string == OwnerToken;
        }
        catch { return false; }
    }

    /// <summary>Empty the clipboard, but only if what's on it is ours. The optimistic
    /// read-compare-clear narrows the window, but can't close it: the clipboard is shared
    /// and has no compare-and-set, so if another app writes between the check and the
    /// clear, its data is cleared too.</summary>
    public static bool ClearOwnClipboard()
    {
        try
        {
            if (!ClipboardIsOurs()) return false;
            System.Windows.Clipboard.Clear();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds a packed DIB: a 40-byte BITMAPINFOHEADER followed by 24-bit pixels.
    /// </summary>
    private static unsafe byte[] EncodeDib24(BitmapSource image)
    {
        var src = image.Format == PixelFormats.Bgr32 || image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        int srcStride = w * 4;
        var pixels = new byte[srcStride * h];
        src.CopyPixels(pixels, srcStride, 0);

        // DIB rows are stored bottom-up, 3 bytes/px, padded to 4 bytes.
        int rowStride = ((w * 3) + 3) & ~3;
        // For example a width of 5 needs 15 bytes per row, padded to 16.
        int pixelBytes = rowStride * h;
        var dib = new byte[40 + pixelBytes];
        fixed (byte* d = dib)
        {
            var hdr = (int*)d;
            hdr[0] = 40;                // biSize
            hdr[1] = w;
            // A positive height marks the rows as bottom-up.
            hdr[2] = h;
            *(short*)(d + 12) = 1;      // biPlanes
            *(short*)(d + 14) = 24;     // biBitCount
            hdr[4] = 0;                 // BI_RGB
            hdr[5] = pixelBytes;        // biSizeImage

            fixed (byte* s = pixels)
            {
                for (int row = 0; row < h; row++)
                {
                    var srcRow = s + (h - 1 - row) * srcStride;      // flip vertically
                    var dstRow = d + 40 + row * rowStride;
                    for (int x = 0; x < w; x++)
                    {
                        dstRow[0] = srcRow[0]; // B
                        dstRow[1] = srcRow[1]; // G
                        dstRow[2] = srcRow[2]; // R
                        srcRow += 4;
                        dstRow += 3;
                    }
                }
            }
        }
        return dib;
    }
}
