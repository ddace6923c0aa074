using System;
using System.IO;

namespace Countdown.Native;

/// <summary>
/// Brand artwork is embedded so the app stays a single file.
/// </summary>
internal static class BrandImages
{
    public static byte[] Read(string name)
    {
        // A missing resource throws. TryTrayIcon and TryHeader catch it and return IntPtr.Zero.
        using var stream = typeof(BrandImages).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("缺少品牌图 " + name);
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>16px when the small icon size is 16, otherwise the 32px asset.</summary>
    public static IntPtr TryTrayIcon()
    {
        try { return GdiPlus.IconFromPng(Read(Win32.GetSystemMetrics(49) > 16 ? "brand.tray-32.png" : "brand.tray-16.png")); }
        catch (Exception ex) { AppLog.Write("brand", ex.Message); return IntPtr.Zero; }
    }

    public static IntPtr TryHeader()
    {
        // IntPtr.Zero makes PaintHeader draw its plain text header instead.
        try { return GdiPlus.BitmapFromPng(Read("brand.phone-header.png")); }
        catch (Exception ex) { AppLog.Write("brand", ex.Message); return IntPtr.Zero; }
    }
}
