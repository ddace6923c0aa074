/*
 * Renders the bind panel and the popup menu off-line, captures each window into an image and
 * checks pixel counts to decide whether they drew. Run shows each window, pumps messages so it can
 * paint, then calls Shot. Shot copies the window with PrintWindow into a 32-bit bitmap, counts
 * near-white, near-dark and blue pixels, saves a PNG and returns a status line. The overall result
 * is printed and returned as exit code 0 or 1.
 */
using System.Runtime.InteropServices;

namespace Countdown.Native;

internal static class ChromeProbe
{
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Win32.Msg message, nint window, uint first, uint last, uint remove);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string title);
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint window, nint target, uint flags);
    [DllImport("gdiplus.dll", CharSet = CharSet.Unicode)]
    private static extern int GdipSaveImageToFile(nint image, string path, ref Guid encoder, nint parameters);

    /// <summary>
    /// Writes bind.png and menu.png into outDir, or into a folder under the temp path when outDir
    /// is blank; returns 0 only when both checks pass.
    /// </summary>
    public static int Run(string outDir)
    {
        var dir = string.IsNullOrWhiteSpace(outDir) ? Path.Combine(Path.GetTempPath(), "4018-chrome-probe") : outDir;
        Directory.CreateDirectory(dir);
        // Bind panel first
        var bind = new BindWindow(_ => false);
        bind.Create();
        // Simulate "尚未连接" status
        bind.SetStatus("尚未连接");
        bind.Show("13900000000");
        // The thread has no message loop, so messages are pumped here to let the panel paint
        // before it is captured.
        Pump(450);
        var bindPath = Shot(bind.Hwnd, Path.Combine(dir, "bind.png"));
        // Menu probe
        var entries = new[]
        {
            ChromeMenu.Entry.Command(1, "隐藏", true, ChromeMenu.Glyph.Hide),
            ChromeMenu.Entry.Command(2, "绑定手机", true, ChromeMenu.Glyph.Phone),
            ChromeMenu.Entry.Sep(),
            ChromeMenu.Entry.Command(10, "透明", true, ChromeMenu.Glyph.None, isChecked: true),
            ChromeMenu.Entry.Command(11, "深色底", true, ChromeMenu.Glyph.None),
            ChromeMenu.Entry.Command(12, "浅色底", true, ChromeMenu.Glyph.None),
            ChromeMenu.Entry.Sep(),
            ChromeMenu.Entry.Command(8, "一键更新", true, ChromeMenu.Glyph.None),
            ChromeMenu.Entry.Command(9, "退出", true, ChromeMenu.Glyph.Exit, danger: true),
        };
        var menuShown = ChromeMenu.TryShow(0, 48, 48, entries, _ => { });
        Pump(350);
        // The menu window is found by its class name because ChromeMenu does not expose its
        // handle.
        var menuWindow = FindWindow("4018Menu", null);
        var menuPath = Shot(menuWindow, Path.Combine(dir, "menu.png"));
        if (menuWindow != 0)
        {
            // Posting Escape closes the menu through its own key handling; the short pump lets
            // that message be processed.
            Win32.PostMessage(menuWindow, Win32.WmKeyDown, new nint(Win32.VkEscape), 0);
            Pump(120);
        }
        bind.Hide();
        Console.WriteLine("bind " + bindPath);
        Console.WriteLine("menu shown=" + menuShown + " " + menuPath);
        // Each status line starts with its verdict, so checking for the pass word in each string
        // decides the result.
        var ok = bindPath.Contains("panel-ok", StringComparison.Ordinal)
              && menuPath.Contains("menu-ok", StringComparison.Ordinal);
        Console.WriteLine(ok ? "chrome-ok" : "chrome-fail");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Removes and dispatches every queued message, sleeping 15 ms between sweeps, until the time
    /// budget in milliseconds runs out.
    /// </summary>
    private static void Pump(int duration)
    {
        var end = Environment.TickCount64 + duration;
        while (Environment.TickCount64 < end)
        {
            while (PeekMessage(out var message, 0, 0, 0, 1))
            {
                Win32.TranslateMessage(ref message);
                Win32.DispatchMessage(ref message);
            }
            Thread.Sleep(15);
        }
    }

    private static string Shot(nint window, string path)
    {
        // A missing window or a client area under 8 pixels on either side yields "no-window" and
        // no file.
        if (window == 0 || !Win32.GetClientRect(window, out var client) || client.Width < 8 || client.Height < 8)
            return "no-window";
        var width = client.Width;
        var height = client.Height;
        var info = new Win32.BitmapInfo
        {
            Header = new Win32.BitmapInfoHeader { BiSize = 40, BiWidth = width, BiHeight = -height, BiPlanes = 1, BiBitCount = 32, BiCompression = 0 },
        };
        var screen = Win32.GetDC(window);
        var memory = Win32.CreateCompatibleDC(screen);
        var bitmap = Win32.CreateDIBSection(screen, ref info, 0, out var pixels, 0, 0);
        var older = Win32.SelectObject(memory, bitmap);
        var printed = PrintWindow(window, memory, 2);
        var white = 0;
        var dark = 0;
        var blue = 0;
        var total = width * height;
        string verdict;
        if (pixels != 0 && total > 0)
        {
            var data = new byte[total * 4];
            Marshal.Copy(pixels, data, 0, data.Length);
            // Pixels are stored blue, green, red and then alpha; the tests run in order, so each
            // pixel is counted at most once.
            for (var j = 0; j < data.Length; j += 4)
            {
                var b = data[j];
                var g = data[j + 1];
                var r = data[j + 2];
                if (r > 235 && g > 235 && b > 235) white++;
                else if (r < 50 && g < 50 && b < 50) dark++;
                else if (r < 40 && g > 60 && b > 160) blue++;
            }
            try
            {
                GdiPlus.Ensure();
                var image = IntPtr.Zero;
                if (GdiPlus.GdipCreateBitmapFromScan0(width, height, width * 4, GdiPlus.Format32bppArgb, pixels, out image) == 0 && image != 0)
                {
                    var clsid = new Guid("557cf406-1a04-11d3-9a73-0000f81ef32e");
                    // A failed save is not checked and does not change the verdict, which depends
                    // only on the pixel counts.
                    GdipSaveImageToFile(image, path, ref clsid, 0);
                    GdiPlus.DisposeImage(image);
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
            }
        }
        Win32.SelectObject(memory, older);
        if (bitmap != 0) Win32.DeleteObject(bitmap);
        Win32.DeleteDC(memory);
        Win32.ReleaseDC(window, screen);
        // The check is chosen by the file name. Example: a 208x123 menu has 25584 pixels and
        // passes with more than 12792 white and more than 80 dark pixels.
        verdict = Path.GetFileName(path).Contains("menu", StringComparison.OrdinalIgnoreCase)
            ? (printed && white > total / 2 && dark > 80 ? "menu-ok" : "menu-blank")
            : (printed && blue > 200 && white > total / 5 && dark * 2 < total ? "panel-ok" : "panel-blank");
        return $"{verdict} {width}x{height} white={white} dark={dark} blue={blue} print={printed}";
    }
}
