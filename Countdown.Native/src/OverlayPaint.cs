/*
 * Wraps GDI+ and adds CPU-side pixel helpers for buffers of 4-byte pixels. GdiPlus.Ensure starts
 * GDI+ once and resolves a default font family. GDI+ must be running before the other wrappers are
 * used, and BitmapFromPng calls Ensure itself. The Create and From helpers turn any nonzero GDI+
 * status into an exception through Check, while the Delete and Dispose helpers ignore status.
 * BitmapFromPng and IconFromPng decode PNG bytes into a bitmap or icon that the caller owns.
 * DigitInk blurs alpha into a drop shadow and sorts runs of solid pixels in a row by lightness,
 * and OpaquePixels makes buffers white or fully opaque.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Countdown.Core;

namespace Countdown.Native;

[SuppressMessage("Interoperability", "CA1416")]
internal static class GdiPlus
{
    /// <summary>
    /// Zero until GdiplusStartup succeeds in Ensure, which uses a nonzero value to skip any repeat
    /// start.
    /// </summary>
    static nint _token;
    /// <summary>
    /// Cached default font family handle, filled by Family. OpenFamily also returns it as the last
    /// fallback when none of its names open.
    /// </summary>
    static nint _family;
    /// <summary>
    /// Cached family for text that is not a clock face, opened on first demand by FamilyFor.
    /// </summary>
    static nint _captionFamily;
    public const int SmoothingModeAntiAlias = 4;
    /// <summary>
    /// The same value that CreateBitmap passes as a literal.
    /// </summary>
    public const int Format32bppArgb = 0x26200A;

    [StructLayout(LayoutKind.Sequential)]
    struct StartupInput
    {
        public int GdiplusVersion;
        public nint DebugEventCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct StartupOutput
    {
        public nint Hook;
        public nint Unhook;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RectF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GpRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapData
    {
        public uint Width;
        public uint Height;
        public int Stride;
        public int PixelFormat;
        public nint Scan0;
        public nint Reserved;
    }

    [DllImport("gdiplus.dll")]
    static extern int GdiplusStartup(out nint token, ref StartupInput input, out StartupOutput output);

    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    static extern int GdipCreateFontFamilyFromName(string name, nint installedFonts, out nint family);

    [DllImport("gdiplus.dll")]
    public static extern int GdipCreateFromHDC(nint hdc, out nint graphics);

    [DllImport("gdiplus.dll")]
    public static extern int GdipCreatePath(int fillMode, out nint path);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDeletePath(nint path);

    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    public static extern int GdipAddPathString(
        nint path,
        string text,
        int length,
        nint family,
        int style,
        float emSize,
        ref RectF layout,
        nint format);

    [DllImport("gdiplus.dll")]
    public static extern int GdipGetPathWorldBounds(
        nint path,
        ref RectF bounds,
        nint matrix,
        nint pen);

    [DllImport("gdiplus.dll")]
    public static extern int GdipAddPathArc(
        nint path,
        float x,
        float y,
        float width,
        float height,
        float startAngle,
        float sweepAngle);

    [DllImport("gdiplus.dll")]
    public static extern int GdipClosePathFigure(nint path);

    [DllImport("gdiplus.dll")]
    public static extern int GdipCreatePen1(uint color, float width, int unit, out nint pen);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDeletePen(nint pen);

    [DllImport("gdiplus.dll")]
    public static extern int GdipSetPenLineJoin(nint pen, int lineJoin);

    [DllImport("gdiplus.dll")]
    public static extern int GdipCreateSolidFill(uint color, out nint brush);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDeleteBrush(nint brush);

    [DllImport("gdiplus.dll")]
    public static extern int GdipCreateBitmapFromScan0(
        int width,
        int height,
        int stride,
        int format,
        nint scan0,
        out nint bitmap);

    [DllImport("gdiplus.dll")]
    public static extern int GdipGetImageGraphicsContext(nint bitmap, out nint graphics);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDeleteGraphics(nint graphics);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDisposeImage(nint image);

    [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromStream")]
    static extern int GdipCreateBitmapFromStream(nint stream, out nint bitmap);

    [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageWidth")]
    static extern int GdipGetImageWidth(nint image, out uint width);

    [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageHeight")]
    static extern int GdipGetImageHeight(nint image, out uint height);

    [DllImport("gdiplus.dll", EntryPoint = "GdipDrawImageRectI")]
    static extern int GdipDrawImageRectI(nint graphics, nint image, int x, int y, int width, int height);

    [DllImport("gdiplus.dll", EntryPoint = "GdipSetInterpolationMode")]
    static extern int GdipSetInterpolationMode(nint graphics, int interpolationMode);

    [DllImport("gdiplus.dll", EntryPoint = "GdipCreateHICONFromBitmap")]
    static extern int GdipCreateHICONFromBitmap(nint bitmap, out nint icon);

    [DllImport("shlwapi.dll", EntryPoint = "SHCreateMemStream")]
    static extern nint SHCreateMemStream(byte[] data, uint length);

    [DllImport("gdiplus.dll")]
    public static extern int GdipGraphicsClear(nint graphics, uint color);

    [DllImport("gdiplus.dll")]
    public static extern int GdipSetSmoothingMode(nint graphics, int mode);

    [DllImport("gdiplus.dll")]
    public static extern int GdipSetPixelOffsetMode(nint graphics, int mode);

    [DllImport("gdiplus.dll")]
    public static extern int GdipTranslateWorldTransform(
        nint graphics,
        float dx,
        float dy,
        int order);

    [DllImport("gdiplus.dll")]
    public static extern int GdipResetWorldTransform(nint graphics);

    [DllImport("gdiplus.dll")]
    public static extern int GdipDrawPath(nint graphics, nint pen, nint path);

    [DllImport("gdiplus.dll")]
    public static extern int GdipFillPath(nint graphics, nint brush, nint path);

    [DllImport("gdiplus.dll", EntryPoint = "GdipStringFormatGetGenericTypographic")]
    public static extern int GdipStringFormatGetGenericTypographic(out nint format);

    [DllImport("gdiplus.dll", EntryPoint = "GdipDeleteStringFormat")]
    public static extern int GdipDeleteStringFormat(nint format);

    [DllImport("gdiplus.dll")]
    public static extern int GdipBitmapLockBits(
        nint bitmap,
        ref GpRect rect,
        uint flags,
        int format,
        ref BitmapData data);

    [DllImport("gdiplus.dll")]
    public static extern int GdipBitmapUnlockBits(nint bitmap, ref BitmapData data);

    public static void Ensure()
    {
        if (_token != 0)
            return;
        // Only the version is set; the callback handle and both suppress flags stay zero.
        StartupInput input = new() { GdiplusVersion = 1 };
        StartupOutput output;
        Check(GdiplusStartup(out _token, ref input, out output));
        // Resolves the default family once GDI+ is running. Family caches it, so later calls
        // return the same handle.
        _family = Family();
    }

    public static nint Family()
    {
        if (_family != 0)
            return _family;
        // The names are tried in order and the first one GDI+ opens wins. If none opens on this
        // first call, OpenFamily throws, because _family is still zero.
        _family = OpenFamily("Segoe UI", "Arial", "Microsoft YaHei", "Liberation Sans", "DejaVu Sans", "Noto Sans", "Cascadia Mono", "Consolas");
        return _family;
    }

    /// <summary>
    /// Picks a font by content. For example, "12:34" gets the default family, while "5 min"
    /// contains a space and letters and gets the caption family.
    /// </summary>
    public static nint FamilyFor(string value)
    {
        // 倒计时钟面全是数字和冒号，钟面该什么样还是什么样；只有会报剩余时间的字才换字体。
        if (IsClockFace(value))
            return Family();
        if (_captionFamily != 0)
            return _captionFamily;
        // If no caption name opens, OpenFamily falls back to the default family when it is already
        // set.
        _captionFamily = OpenFamily("Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC", "PingFang SC", "WenQuanYi Micro Hei", "Segoe UI");
        return _captionFamily;
    }

    static bool IsClockFace(string value)
    {
        // An empty string counts as a clock face and gets the default family. char.IsDigit accepts
        // any Unicode decimal digit, not only ASCII 0–9.
        if (value.Length == 0)
            return true;
        foreach (var ch in value)
        {
            if (!char.IsDigit(ch) && ch != ':')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first family that GDI+ creates with status 0 and a nonzero handle. If none
    /// works, it returns the cached default family, and when that is unset it throws.
    /// </summary>
    static nint OpenFamily(params string[] names)
    {
        foreach (var name in names)
        {
            nint family;
            if (GdipCreateFontFamilyFromName(name, 0, out family) == 0 && family != 0)
                return family;
        }
        if (_family != 0)
            return _family;
        throw new InvalidOperationException("没有可用字体");
    }

    /// <summary>
    /// The exception message carries the raw status number.
    /// </summary>
    public static void Check(int status)
    {
        if (status != 0)
            throw new InvalidOperationException("GDI+ " + status);
    }

    public static nint CreatePath()
    {
        nint path;
        Check(GdipCreatePath(0, out path));
        return path;
    }

    /// <summary>
    /// The corner diameter is twice the radius, capped at the shorter side and raised to at least
    /// 2. For example, 100×40 with radius 30 gives min(30, 20)×2 = 40, so the short ends become
    /// full semicircles. A radius of 0 still gives a diameter of 2.
    /// </summary>
    public static void AddRoundRect(nint path, float x, float y, float width, float height, float radius)
    {
        float dia = Math.Min(radius, Math.Min(width, height) / 2) * 2;
        if (dia < 2)
            dia = 2;
        // The corners are added clockwise from the top left. GDI+ joins each arc to the previous
        // one with a straight edge, and closing the figure adds the last edge from the bottom left
        // back up to the start.
        Check(GdipAddPathArc(path, x, y, dia, dia, 180, 90));
        Check(GdipAddPathArc(path, x + width - dia, y, dia, dia, 270, 90));
        Check(GdipAddPathArc(path, x + width - dia, y + height - dia, dia, dia, 0, 90));
        Check(GdipAddPathArc(path, x, y + height - dia, dia, dia, 90, 90));
        Check(GdipClosePathFigure(path));
    }

    public static nint FromHdc(nint hdc)
    {
        nint graphics;
        Check(GdipCreateFromHDC(hdc, out graphics));
        return graphics;
    }

    public static nint Typographic()
    {
        nint format;
        Check(GdipStringFormatGetGenericTypographic(out format));
        return format;
    }

    public static nint CreatePen(uint color, float width)
    {
        nint pen;
        Check(GdipCreatePen1(color, width, 2, out pen));
        return pen;
    }

    public static nint CreateBrush(uint color)
    {
        nint brush;
        Check(GdipCreateSolidFill(color, out brush));
        return brush;
    }

    /// <summary>
    /// A zero stride and a null scan0 make GDI+ allocate the pixel memory itself, so only
    /// DisposeImage frees it.
    /// </summary>
    public static nint CreateBitmap(int width, int height)
    {
        nint bitmap;
        Check(GdipCreateBitmapFromScan0(width, height, 0, 0x26200A, 0, out bitmap));
        return bitmap;
    }

    public static nint GraphicsFrom(nint bitmap)
    {
        nint graphics;
        Check(GdipGetImageGraphicsContext(bitmap, out graphics));
        return graphics;
    }

    public static void DeletePath(nint path)
    {
        // The Delete and Dispose wrappers discard the status, so they can run in cleanup paths
        // without throwing.
        GdipDeletePath(path);
    }

    public static void DeletePen(nint pen)
    {
        GdipDeletePen(pen);
    }

    public static void DeleteFormat(nint format)
    {
        GdipDeleteStringFormat(format);
    }

    public static void DeleteGraphics(nint graphics)
    {
        GdipDeleteGraphics(graphics);
    }

    public static void DisposeImage(nint image)
    {
        GdipDisposeImage(image);
    }

    /// <summary>
    /// Decodes the PNG and copies it into a fresh 32-bit bitmap that the caller must dispose. The
    /// decoded image and its stream are released before returning, so the result does not depend on
    /// them.
    /// </summary>
    public static nint BitmapFromPng(byte[] png)
    {
        Ensure();
        // 流要等解码出的图像释放后才能释放。
        nint stream = SHCreateMemStream(png, (uint)png.Length);
        if (stream == 0)
            throw new InvalidOperationException("图标流没有建起来");
        // The stream is released with the decoded image on every path, even when decoding fails.
        nint image = 0;
        try
        {
            Check(GdipCreateBitmapFromStream(stream, out image));
            uint width;
            Check(GdipGetImageWidth(image, out width));
            uint height;
            Check(GdipGetImageHeight(image, out height));
            // Each side must be in 1..4096. A 0×16 or 5000×5000 image throws here, and the outer
            // finally still releases the image and the stream.
            if (width == 0 || height == 0 || width > 4096 || height > 4096)
                throw new InvalidOperationException("图标尺寸不对");
            nint bitmap = CreateBitmap((int)width, (int)height);
            nint graphics = GraphicsFrom(bitmap);
            try
            {
                Check(GdipDrawImageRectI(graphics, image, 0, 0, (int)width, (int)height));
            }
            catch
            {
                // The new bitmap is released before rethrowing, so the caller receives a bitmap
                // only when the draw succeeds.
                DisposeImage(bitmap);
                throw;
            }
            finally
            {
                // Runs on both the success and the failure path, after the catch has disposed the
                // bitmap.
                DeleteGraphics(graphics);
            }
            return bitmap;
        }
        finally
        {
            // The decoded image is released on every path, then its stream.
            if (image != 0) DisposeImage(image);
            Marshal.Release(stream);
        }
    }

    /// <summary>
    /// The bitmap is only an intermediate and is disposed whether icon creation succeeds or throws.
    /// The caller owns the returned icon handle.
    /// </summary>
    public static nint IconFromPng(byte[] png)
    {
        nint bitmap = BitmapFromPng(png);
        try
        {
            nint icon;
            Check(GdipCreateHICONFromBitmap(bitmap, out icon));
            return icon;
        }
        finally
        {
            DisposeImage(bitmap);
        }
    }

    /// <summary>
    /// The interpolation mode stays set on this graphics object for later draws too.
    /// </summary>
    public static void DrawImage(nint graphics, nint image, int x, int y, int width, int height)
    {
        Check(GdipSetInterpolationMode(graphics, 7));
        Check(GdipDrawImageRectI(graphics, image, x, y, width, height));
    }
}

/// <summary>数字笔画实心区的连通区统计：横笔画是实心行，竖笔段实心行稀疏。</summary>
public readonly struct RowInk
{
    /// <summary>
    /// Counts every run in the row. The other two properties count classified subsets, and a run
    /// may fall into neither.
    /// </summary>
    public int Runs { get; init; }
    public int SolidLightRuns { get; init; }
    public int DarkCenteredRuns { get; init; }
}

/// <summary>
/// Pixel buffers here are 4 bytes per pixel with alpha at offset 3. They are stored row-major:
/// pixel (x, y) starts at byte (y × width + x) × 4.
/// </summary>
public static class DigitInk
{
    /// <summary>
    /// Adds a soft shadow under the glyphs: the alpha map is shifted by (ox, oy), blurred, and
    /// blended beneath each pixel. A radius below 1, an empty size or a buffer that is too short
    /// leaves bits unchanged.
    /// </summary>
    public static void AddShadow(byte[] bits, int width, int height, int radius, int ox = 0, int oy = 0)
    {
        if (radius < 1 || width < 1 || height < 1 || bits.Length < width * height * 4)
            return;
        int pixels = width * height;
        var plain = new int[pixels];
        int sx;
        int sy;
        int x;
        int y;
        int index;
        // 源在 (x,y) 时由它兜起来的 alpha，就是直接用 (x-ox,y-oy) 处的字形去模糊。
        for (y = 0; y < height; y++)
        {
            // Samples whose source falls outside the image stay 0 in plain. For example, with ox =
            // 2, plain at x = 5 takes the alpha of source x = 3, so the shadow moves right by 2.
            sy = y - oy;
            if (sy < 0 || sy >= height)
                continue;
            for (x = 0; x < width; x++)
            {
                sx = x - ox;
                if (sx >= 0 && sx < width)
                    plain[y * width + x] = bits[(sy * width + sx) * 4 + 3];
            }
        }
        // Each blurred value is an average of alpha bytes, so it stays in 0..255.
        var blurred = BoxBlur(plain, width, height, radius);
        for (index = 0; index < pixels; index++)
        {
            int o = index * 4;
            byte alpha = bits[o + 3];
            // Nearly opaque pixels are left untouched.
            if (alpha >= 250)
                continue;
            // The shadow strength is 60% of the blurred alpha, capped at 140. For example, 200
            // gives 120, and 255 gives 153, which is cut to 140.
            int delta = Math.Min(140, blurred[index] * 3 / 5);
            // A pixel changes only where the shadow is stronger than its own alpha.
            if (delta <= alpha)
                continue;
            // Blends the pixel over the shadow. For example, alpha 60 and delta 120 give 60 +
            // 120×195/255 = 151.
            int outA = alpha + delta * (255 - alpha) / 255;
            if (outA <= alpha || outA <= 0)
                continue;
            // The colour channels are scaled by alpha/outA, which pulls them toward black by the
            // shadow's share. A channel of 200 with alpha 60 and outA 151 becomes 79, and a fully
            // transparent pixel becomes black.
            bits[o] = (byte)(bits[o] * alpha / outA);
            bits[o + 1] = (byte)(bits[o + 1] * alpha / outA);
            bits[o + 2] = (byte)(bits[o + 2] * alpha / outA);
            bits[o + 3] = (byte)outA;
        }
    }

    /// <summary>
    /// A separable box blur: a horizontal pass, then a vertical pass. Each uses a running sum, so
    /// the cost does not grow with the radius. Edge pixels are repeated past the border.
    /// </summary>
    static int[] BoxBlur(int[] source, int width, int height, int radius)
    {
        var first = new int[source.Length];
        var output = new int[source.Length];
        // The window width. For example, radius 2 gives 5 samples, and each output is their
        // truncated integer average.
        int span = radius * 2 + 1;
        int y;
        int x;
        int sum;
        int next;
        for (y = 0; y < height; y++)
        {
            int row = y * width;
            sum = 0;
            // Primes the sum for the window centred on column 0. With radius 2, the clamped
            // columns are 0, 0, 0, 1 and 2.
            for (x = -radius; x <= radius; x++)
                sum += source[row + Clamp(x, width)];
            for (x = 0; x < width; x++)
            {
                first[row + x] = sum / span;
                // Slides the window one step: the pixel entering on the right is added and the
                // pixel leaving on the left is removed.
                sum += source[row + Clamp(x + radius + 1, width)] - source[row + Clamp(x - radius, width)];
            }
        }
        // The vertical pass runs over the horizontal result, so each output averages a span×span
        // square.
        for (x = 0; x < width; x++)
        {
            sum = 0;
            for (y = -radius; y <= radius; y++)
                sum += first[Clamp(y, height) * width + x];
            for (y = 0; y < height; y++)
            {
                output[y * width + x] = sum / span;
                next = Clamp(y + radius + 1, height) * width + x;
                sum += first[next] - first[Clamp(y - radius, height) * width + x];
            }
        }
        return output;
    }

    /// <summary>
    /// Pins a value into 0..count−1. count must be at least 1.
    /// </summary>
    static int Clamp(int value, int count)
    {
        if (value < 0)
            return 0;
        if (value < count)
            return value;
        return count - 1;
    }

    /// <summary>
    /// Counts pixels whose alpha falls in minimum..maximum, which with the defaults means partly
    /// transparent pixels from 12 to 210. Starting at index 3 and stepping by 4 reads only alpha
    /// bytes.
    /// </summary>
    public static int ShadowCount(ReadOnlySpan<byte> bits, byte minimum = 12, byte maximum = 210)
    {
        int n = 0;
        for (int index = 3; index < bits.Length; index += 4)
        {
            byte value = bits[index];
            if (value >= minimum && value <= maximum)
                n++;
        }
        return n;
    }

    /// <summary>
    /// Walks the width pixels of one row and groups consecutive pixels with alpha at or above
    /// minimum into runs. Each run is classified by the lightness of its middle half.
    /// </summary>
    public static RowInk AnalyzeRow(ReadOnlySpan<byte> bits, int width, int row, byte minimum = 220)
    {
        // The long product keeps a large row or width from overflowing int. A bad row or a short
        // buffer returns an all-zero RowInk.
        if (width < 1 || row < 0 || (long)(row + 1) * width * 4 > bits.Length)
            return default;
        int runs = 0;
        int light = 0;
        int center = 0;
        int start = -1;
        // The extra step at x == width acts as a sentinel, closing a run that reaches the last
        // pixel.
        for (int x = 0; x <= width; x++)
        {
            bool ink = x < width && bits[(row * width + x) * 4 + 3] >= minimum;
            if (ink)
            {
                if (start < 0)
                    start = x;
                continue;
            }
            if (start < 0)
                continue;
            int size = x - start;
            runs++;
            bool lit = false;
            bool dark = true;
            // Samples the middle half of the run. For example, a run at 10 of size 8 samples x =
            // 12..15. A size-1 run gives from == to, so to is bumped and the single pixel is still
            // read.
            int from = start + size / 4;
            int to = start + (size - size / 4);
            if (to <= from)
                to = from + 1;
            for (int sample = from; sample < to && sample < start + size; sample++)
            {
                int luma = Luma(bits, width, sample, row);
                // Any sample with luma of 180 or more makes the run lit. Dark stays true only when
                // every sample is 80 or less.
                if (luma >= 180)
                {
                    lit = true;
                    dark = false;
                }
                else if (luma > 80)
                    dark = false;
            }
            // A dark run of at least 3 pixels counts as centred dark even if it is also lit-free;
            // otherwise a lit run counts as solid light, and a run that is neither adds only to
            // Runs.
            if (size >= 3 && dark)
                center++;
            else if (lit)
                light++;
            start = -1;
        }
        return new RowInk { Runs = runs, SolidLightRuns = light, DarkCenteredRuns = center };
    }

    /// <summary>
    /// Divides each channel by alpha, scaled to 255, then weights red, green and blue by 54, 183
    /// and 19. These weights sum to 256, so the result stays in 0..255 for channels not above
    /// alpha. A fully transparent pixel returns 0.
    /// </summary>
    public static int Luma(ReadOnlySpan<byte> bits, int width, int x, int y)
    {
        int o = (y * width + x) * 4;
        byte a = bits[o + 3];
        if (a == 0)
            return 0;
        int b = bits[o] * 255 / a;
        int g = bits[o + 1] * 255 / a;
        int r = bits[o + 2] * 255 / a;
        return (r * 54 + g * 183 + b * 19) / 256;
    }
}

/// <summary>
/// The span overloads change the buffer in place. The pointer overloads copy the pixels into a
/// managed array, apply the same change, and copy them back.
/// </summary>
public static class OpaquePixels
{
    public static void FillWhite(Span<byte> bits)
    {
        // The index + 3 bound leaves any trailing partial pixel untouched.
        for (int index = 0; index + 3 < bits.Length; index += 4)
        {
            bits[index] = 255;
            bits[index + 1] = 255;
            bits[index + 2] = 255;
            bits[index + 3] = 255;
        }
    }

    public static void Force(Span<byte> bits)
    {
        // Only alpha is set; the colour bytes keep their values.
        for (int index = 3; index < bits.Length; index += 4)
            bits[index] = 255;
    }

    internal static void FillWhite(nint bits, int length)
    {
        var bytes = Read(bits, length);
        if (bytes is null)
            return;
        FillWhite(bytes);
        Marshal.Copy(bytes, 0, bits, bytes.Length);
    }

    internal static void Force(nint bits, int length)
    {
        var bytes = Read(bits, length);
        if (bytes is null)
            return;
        Force(bytes);
        Marshal.Copy(bytes, 0, bits, bytes.Length);
    }

    static byte[]? Read(nint bits, int length)
    {
        if (bits == 0 || length < 1)
            return null;
        // length counts pixels, so length×4 bytes are copied. A zero pointer or a length below 1
        // returns null, and both callers then do nothing.
        var bytes = new byte[length * 4];
        Marshal.Copy(bits, bytes, 0, bytes.Length);
        return bytes;
    }
}
