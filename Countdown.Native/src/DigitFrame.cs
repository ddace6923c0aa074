/*
 * Render lays text out as a GDI+ outline path. It sizes a canvas from either that path's bounds or
 * the bounds of an all-zero copy of the text, then strokes and fills the path inside nested
 * try/finally blocks that release every native handle. The pixels are read back as tight top-down
 * rows of four bytes each, with alpha at offset 3. The read happens before the shadow and
 * premultiply steps, because those work on plain bytes. The alpha queries below read that layout,
 * and Probe combines them into a command-line pass/fail check.
 */
namespace Countdown.Native;

// 用 GDI+ 取数字的轮廓路径再 FillPath 画出整帧像素.
// 透明底给字加阴影, 深色/浅色底画圆角底板, 最后按 alpha 预乘.
internal sealed class DigitFrame(int width, int height, byte[] premultiplied)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Premultiplied { get; } = premultiplied;

    /// 全透明的空帧, 尺寸收束到合法范围.
    public static DigitFrame Blank(int width, int height)
    {
        // Uses the same upper bounds as Render's canvas. For example, Blank(0, 5000) gives a
        // 1x1200 frame of 4800 zero bytes.
        width = Math.Clamp(width, 1, 2000);
        height = Math.Clamp(height, 1, 1200);
        return new DigitFrame(width, height, new byte[width * height * 4]);
    }

    public static DigitFrame Render(
        string text,
        OverlayBackground background,
        float fontSize)
    {
        // Renders without urgency or rise, using the resting CaptionPaint.
        return Render(text, background, fontSize, false, 0);
    }

    public static DigitFrame Render(
        string text,
        OverlayBackground background,
        float fontSize,
        bool urgent,
        float captionRise)
    {
        return Render(text, background, fontSize, urgent, captionRise, CaptionPaint.Still);
    }

    /// 带字级 CaptionPaint 的渲染. urgent 时不播放字级动画, 只用 captionRise.
    public static DigitFrame Render(
        string text,
        OverlayBackground background,
        float fontSize,
        bool urgent,
        float captionRise,
        CaptionPaint paint)
    {
        GdiPlus.Ensure();
        // Null or empty text is drawn as "00:00". fontSize is held to 28..240 before any size is
        // derived from it.
        text = string.IsNullOrEmpty(text) ? "00:00" : text;
        fontSize = Math.Clamp(fontSize, 28f, 240f);
        // Rise only counts for urgent frames. Otherwise it is 0, and GlyphFill applies no color
        // gradient.
        float rise = urgent ? Math.Clamp(captionRise, 0f, 1f) : 0f;

        // An urgent frame ignores every CaptionPaint channel, not only the motion ones.
        bool active = paint.Active && !urgent;
        // A Scale of 0 or less, as in a default CaptionPaint, means no scaling. Other values are
        // limited to 0.5..1.4, so 1.6 becomes 1.4.
        float motion = active && paint.Scale > 0f ? Math.Clamp(paint.Scale, 0.5f, 1.4f) : 1f;
        // For breathe, the layout is measured at 1.08x whatever the current pulse scale, so the
        // canvas does not grow and shrink with the glyph.
        float layoutScale = active && paint.LockScale ? 1.08f : motion;
        // An urgent frame grows its glyph up to 6% with rise. Its layout size stays fixed at
        // 1.06×, the size at rise 1, so the canvas does not change while the glyph grows.
        float glyphSize = urgent ? fontSize * (1f + 0.06f * rise) : fontSize * motion;
        float layoutSize = urgent ? fontSize * 1.06f : fontSize * layoutScale;
        float opacity = active ? Math.Clamp(paint.Opacity, 0f, 1f) : 1f;
        float paintRise = active ? Math.Clamp(paint.Rise, 0f, 1f) : 0f;
        // -1 marks "no alert" for GlyphFill and the stroke choice below.
        float alert = active && paint.Alert >= 0f ? Math.Clamp(paint.Alert, 0f, 1f) : -1f;

        var family = GdiPlus.FamilyFor(text);
        var path = GdiPlus.CreatePath();
        // 布局矩形只是上限, 真实尺寸取轮廓边界.
        var format = GdiPlus.Typographic();
        var bounds = new GdiPlus.RectF { X = 0, Y = 0, Width = 4000, Height = 1200 };
        try
        {
            GdiPlus.Check(GdiPlus.GdipAddPathString(path, text, text.Length, family, 1, glyphSize, ref bounds, format));
            GdiPlus.RectF glyphBounds = default;
            GdiPlus.Check(GdiPlus.GdipGetPathWorldBounds(path, ref glyphBounds, IntPtr.Zero, IntPtr.Zero));
            // Bounds under one pixel in either direction count as empty. The retry with "00:00"
            // cannot loop, because an empty "00:00" throws instead.
            if (glyphBounds.Width < 1 || glyphBounds.Height < 1)
            {
                // 轮廓为空时退回 "00:00"; 连它也为空才报错.
                if (!string.Equals(text, "00:00", StringComparison.Ordinal))
                    return Render("00:00", background, fontSize, urgent, captionRise, paint);
                throw new InvalidOperationException("数字轮廓为空");
            }

            // 锁定缩放或文本含数字时, 画布尺寸按全 '0' 的文本量, 避免随数字抖动.
            var metricText = Canonical(text);
            var drawBounds = glyphBounds;
            // Canonical differs from text whenever the text holds a non-zero digit. Frames for
            // "10:00" and "11:11" therefore get the same size, measured from "00:00". An urgent
            // frame is always measured at its fixed layout size, so rise does not resize it.
            if (urgent || (active && paint.LockScale) || !string.Equals(metricText, text, StringComparison.Ordinal))
            {
                // The measured bounds replace the real ones only if they are non-empty.
                var metric = Measure(family, format, metricText, layoutSize);
                if (metric.Width >= 1 && metric.Height >= 1) drawBounds = metric;
            }

            // 透明底留阴影边距, 其余背景画底板.
            bool shadowed = background == OverlayBackground.Transparent;
            // Only transparent frames get a shadow margin. At font size 72, pad is round(2) = 2,
            // dropOff is 1 and marginX is 15. At 240, round(6.67) = 7 is held to 4, dropOff is 2
            // and marginX is 18. Plate frames use a flat 20.
            int pad = shadowed ? (int)Math.Clamp(MathF.Round(fontSize / 36f), 2, 4) : 0;
            int dropOff = shadowed ? Math.Max(1, pad / 2) : 0;
            int marginX = shadowed ? pad + dropOff + 12 : 20;
            // marginX pads both axes. Width is capped at 2000 and height at 1200, with a minimum
            // of 8 each.
            int width = Math.Clamp((int)Math.Ceiling(drawBounds.Width + marginX * 2), 8, 2000);
            int height = Math.Clamp((int)Math.Ceiling(drawBounds.Height + marginX * 2), 8, 1200);

            // bounce 在画布上方预留上扬空间, 总高不超过 1200.
            int cushion = active && paint.ReserveRise
                ? (int)Math.Ceiling(fontSize * 0.16f) : 0;
            // At font size 72 the cushion is ceil(11.52) = 12. It shrinks, down to 0, so that the
            // buffer never exceeds 1200 rows.
            if (height + cushion > 1200) cushion = Math.Max(0, 1200 - height);
            int bufferHeight = height + cushion;

            var bitmap = GdiPlus.CreateBitmap(width, bufferHeight);
            try
            {
                var graphics = GdiPlus.GraphicsFrom(bitmap);
                try
                {
                    GdiPlus.Check(GdiPlus.GdipSetSmoothingMode(graphics, GdiPlus.SmoothingModeAntiAlias));
                    GdiPlus.Check(GdiPlus.GdipSetPixelOffsetMode(graphics, 2));
                    // Clears every pixel to alpha 0. BorderAlphaMax and TransparentRatio rely on
                    // untouched pixels reading 0.
                    GdiPlus.Check(GdiPlus.GdipGraphicsClear(graphics, 0));
                    GdiPlus.Check(GdiPlus.GdipResetWorldTransform(graphics));

                    // The plate spans the full buffer, cushion included.
                    if (!shadowed) DrawPlate(graphics, width, bufferHeight, background, fontSize);

                    // 按实际轮廓在不含预留区的画布里居中, 再按上扬程度下移.
                    float dx = (width - glyphBounds.Width) / 2f - glyphBounds.X;
                    float dy = (height - glyphBounds.Height) / 2f - glyphBounds.Y
                               + cushion * (1f - paintRise);

                    uint fill = GlyphFill(background, rise, alert);
                    float strokeWidth = 0;
                    uint alertStroke = 0;
                    // Dark frames get no stroke. At font size 72, Light uses a 3.24-pixel stroke
                    // and Transparent uses 5.76.
                    if (alert >= 0f && background != OverlayBackground.Dark)
                    {
                        alertStroke = AlertStroke(background, alert);
                        strokeWidth = background == OverlayBackground.Light
                            ? Math.Clamp(fontSize * 0.045f, 1.5f, 6f)
                            : Math.Clamp(fontSize * 0.08f, 2f, 14f);
                    }
                    // Fades the stroke color too. A stroke of 0 stays fully clear.
                    if (opacity < 0.999f)
                    {
                        fill = WithOpacity(fill, opacity);
                        alertStroke = WithOpacity(alertStroke, opacity);
                    }

                    // The stroke is drawn first, so the fill then covers its inner half and only
                    // the outer band shows around the glyph.
                    if (strokeWidth > 0) StrokeShifted(graphics, path, alertStroke, strokeWidth, dx, dy);
                    FillShifted(graphics, path, fill, dx, dy);
                }
                finally { GdiPlus.DeleteGraphics(graphics); }

                byte[] pixels = ReadPixels(bitmap, width, bufferHeight);
                // The shadow is added to straight-alpha bytes, before premultiplication.
                if (pad > 0) DigitInk.AddShadow(pixels, width, bufferHeight, pad, dropOff, dropOff);

                // 颜色通道按 alpha 预乘.
                for (int k = 0; k < pixels.Length; k += 4)
                {
                    // Integer math truncates. For example, channel 200 with alpha 128 becomes
                    // 25600/255 = 100.
                    byte a = pixels[k + 3];
                    pixels[k] = (byte)(pixels[k] * a / 255);
                    pixels[k + 1] = (byte)(pixels[k + 1] * a / 255);
                    pixels[k + 2] = (byte)(pixels[k + 2] * a / 255);
                }
                return new DigitFrame(width, bufferHeight, pixels);
            }
            finally { GdiPlus.DisposeImage(bitmap); }
        }
        finally
        {
            // Path and format are freed here, after the inner blocks have freed the graphics and
            // the bitmap. An exception at any later step still releases them.
            GdiPlus.DeletePath(path);
            GdiPlus.DeleteFormat(format);
        }
    }

    /// 字的填充色: 提醒色优先, 否则按背景取主色并随上扬渐变.
    static uint GlyphFill(OverlayBackground background, float rise, float alert)
    {
        // An alert color replaces the rise gradient entirely. Light frames get one base color, and
        // Dark and Transparent share the other.
        if (alert >= 0f) return AlertFill(background, alert);
        uint fill = background == OverlayBackground.Light ? 0xFF0F172Au : 0xFFFFFFFFu;
        if (rise > 0f)
        {
            uint subtle = background == OverlayBackground.Light ? 0xFF9A3412u : 0xFFE39B4Au;
            // rise 0 keeps the base color and rise 1 reaches the second color fully.
            fill = Lerp(fill, subtle, rise);
        }
        return fill;
    }

    /// <summary>
    /// alert 0 gives the first color of each pair and alert 1 the second.
    /// </summary>
    static uint AlertFill(OverlayBackground background, float alert) => background == OverlayBackground.Light
        ? Lerp(0xFF9F1239u, 0xFFC2410Cu, alert)
        : Lerp(0xFFFB7185u, 0xFFFDBA74u, alert);

    /// 提醒时的描边色.
    static uint AlertStroke(OverlayBackground background, float alert) => background == OverlayBackground.Light
        ? Lerp(0xFF7F1D1Du, 0xFF9A3412u, alert)
        : 0xF01C1917u;

    /// 把颜色的 alpha 乘以 opacity.
    static uint WithOpacity(uint argb, float opacity)
    {
        // For example, alpha 0xF0 (240) at opacity 0.5 becomes 120. The RGB bits are kept as they
        // are.
        int a = (int)Math.Round((argb >> 24 & 0xFF) * Math.Clamp(opacity, 0f, 1f));
        return (argb & 0x00FFFFFFu) | ((uint)Math.Clamp(a, 0, 255) << 24);
    }

    /// 按通道线性插值两个 ARGB 颜色.
    static uint Lerp(uint from, uint to, float t)
    {
        // Mix rounds each channel separately. Halfway between 15 and 154 is 84.5, which Math.Round
        // takes to 84. A t outside 0..1 extrapolates and is then clamped to 0..255.
        static int Channel(uint color, int shift) => (int)(color >> shift & 0xFF);
        static byte Mix(int a, int b, float t) => (byte)Math.Clamp((int)Math.Round(a + (b - a) * t), 0, 255);
        byte alpha = Mix(Channel(from, 24), Channel(to, 24), t);
        byte red = Mix(Channel(from, 16), Channel(to, 16), t);
        byte green = Mix(Channel(from, 8), Channel(to, 8), t);
        byte blue = Mix(Channel(from, 0), Channel(to, 0), t);
        return ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    /// 把所有数字换成 '0', 让量出的边界不随数字变化.
    static string Canonical(string text)
    {
        // Only ASCII '0'..'9' are replaced, and separators stay. "12:34" becomes "00:00", and text
        // with no non-zero digit comes back unchanged.
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = '0';
        return new string(chars);
    }

    /// <summary>
    /// Uses the same layout box and style value as Render, so the bounds compare directly. The
    /// caller owns family and format, and only the temporary path is freed here.
    /// </summary>
    static GdiPlus.RectF Measure(IntPtr family, IntPtr format, string text, float fontSize)
    {
        var path = GdiPlus.CreatePath();
        try
        {
            var bounds = new GdiPlus.RectF { X = 0, Y = 0, Width = 4000, Height = 1200 };
            GdiPlus.Check(GdiPlus.GdipAddPathString(path, text, text.Length,
                                                family, 1, fontSize, ref bounds, format));
            GdiPlus.RectF glyphBounds = default;
            GdiPlus.Check(GdiPlus.GdipGetPathWorldBounds(path, ref glyphBounds, IntPtr.Zero, IntPtr.Zero));
            return glyphBounds;
        }
        finally { GdiPlus.DeletePath(path); }
    }

    /// 平移后用圆角连接的笔描出路径.
    static void StrokeShifted(IntPtr graphics, IntPtr path, uint argb,
                              float width, float dx, float dy)
    {
        var pen = GdiPlus.CreatePen(argb, width);
        try
        {
            GdiPlus.Check(GdiPlus.GdipSetPenLineJoin(pen, 2)); // LineJoinRound
            // The translation is added to the current transform, so it is reset first. Without the
            // reset, the stroke and fill offsets would add up. The transform stays translated
            // after return.
            GdiPlus.Check(GdiPlus.GdipResetWorldTransform(graphics));
            GdiPlus.Check(GdiPlus.GdipTranslateWorldTransform(graphics, dx, dy, 0));
            GdiPlus.Check(GdiPlus.GdipDrawPath(graphics, pen, path));
        }
        finally { GdiPlus.DeletePen(pen); }
    }

    /// <summary>
    /// Owns the brush it creates and deletes it after the fill.
    /// </summary>
    static void FillShifted(IntPtr graphics, IntPtr path, uint argb, float dx, float dy)
    {
        var brush = GdiPlus.CreateBrush(argb);
        try { FillShifted(graphics, path, brush, dx, dy); }
        finally { GdiPlus.GdipDeleteBrush(brush); }
    }

    /// 用调用方拥有的 brush 平移后填充路径.
    static void FillShifted(IntPtr graphics, IntPtr path, IntPtr brush, float dx, float dy)
    {
        GdiPlus.Check(GdiPlus.GdipResetWorldTransform(graphics));
        GdiPlus.Check(GdiPlus.GdipTranslateWorldTransform(graphics, dx, dy, 0));
        GdiPlus.Check(GdiPlus.GdipFillPath(graphics, brush, path));
    }

    /// <summary>
    /// Highest alpha on the outermost ring of pixels. A value of 0 means nothing drawn reaches the
    /// edge.
    /// </summary>
    public int BorderAlphaMax()
    {
        int max = 0;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (x == 0 || y == 0 || x == Width - 1 || y == Height - 1)
                    max = Math.Max(max, Premultiplied[(y * Width + x) * 4 + 3]);
        return max;
    }

    /// <summary>
    /// Counts pixels whose alpha is above 200.
    /// </summary>
    public int OpaqueCount()
    {
        int n = 0;
        for (int i = 3; i < Premultiplied.Length; i += 4)
            if (Premultiplied[i] > 200) n++;
        return n;
    }

    /// <summary>
    /// Returns -1 for coordinates outside the frame.
    /// </summary>
    public int AlphaAt(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return -1;
        return Premultiplied[(y * Width + x) * 4 + 3];
    }

    /// <summary>
    /// Only pixels with alpha exactly 0 count as clear.
    /// </summary>
    public double TransparentRatio()
    {
        int clear = 0;
        int total = Width * Height;
        for (int i = 3; i < Premultiplied.Length; i += 4)
            if (Premultiplied[i] == 0) clear++;
        return total == 0 ? 0 : (double)clear / total;
    }

    /// CLI 探针: GDI+ 数字帧的自测入口.
    public static int Probe()
    {
        // Requires a clear border, at least 25% clear pixels, at least 80 opaque pixels and at
        // least 24 shadow pixels. The first failing check returns 1.
        var frame = Render("10:00", OverlayBackground.Transparent, 72);
        int border = frame.BorderAlphaMax();
        double ratio = frame.TransparentRatio();
        int opaque = frame.OpaqueCount();
        int shadow = DigitInk.ShadowCount(frame.Premultiplied, 12, 210);
        Console.WriteLine($"transparent {frame.Width}x{frame.Height} borderAlphaMax={border} " +
                          $"transparentRatio={ratio:0.000} opaque={opaque} shadow={shadow}");
        if (border != 0 || ratio < 0.25 || opaque < 80 || shadow < 24)
        {
            Console.Error.WriteLine("transparent-fail");
            return 1;
        }
        // '0' 至少要有一行左右两段实心笔画, '1' 至少三行单段实心.
        if (!SolidGlyph("0", true) || !SolidGlyph("1", false))
        {
            Console.Error.WriteLine("transparent-fail");
            return 1;
        }
        // 底板顶边附近的 alpha 必须足够高.
        foreach (var bg in new[] { OverlayBackground.Dark, OverlayBackground.Light })
        {
            // Reads row 6 of the center column, which lies inside the plate's top edge. Its alpha
            // must be at least 140.
            var plate = Render("10:00", bg, 72);
            int edge = plate.AlphaAt(plate.Width / 2, 6);
            Console.WriteLine($"{bg.ToString().ToLowerInvariant()} {plate.Width}x{plate.Height} " +
                              $"edgeAlpha={edge} opaque={plate.OpaqueCount()}");
            if (edge < 140)
            {
                Console.Error.WriteLine("plate-fail");
                return 1;
            }
        }
        bool iconOk = ProbeIcon();
        Console.WriteLine(iconOk ? "icon-ok" : "icon-missing");
        if (!iconOk) return 1;
        Console.WriteLine("transparent-ok");
        return 0;
    }

    static bool SolidGlyph(string text, bool wide)
    {
        // Renders a single digit large on a transparent background and classifies each row with
        // DigitInk.AnalyzeRow. Any dark centered run fails the digit.
        var frame = Render(text, OverlayBackground.Transparent, 120);
        if (frame.BorderAlphaMax() != 0) { Console.Error.WriteLine($"{text} border"); return false; }
        int solidRows = 0;
        int darkRows = 0;
        int splitRows = 0;
        int singleRows = 0;
        for (int i = 0; i < frame.Height; i++)
        {
            var ink = DigitInk.AnalyzeRow(frame.Premultiplied, frame.Width, i, 220);
            if (ink.DarkCenteredRuns > 0) darkRows++;
            if (ink.Runs == 2 && ink.SolidLightRuns == 2) solidRows++;
            if (ink.Runs == 1 && ink.SolidLightRuns == 1) singleRows++;
            if (ink.Runs >= 2) splitRows++;
        }
        Console.WriteLine($"{text} {frame.Width}x{frame.Height} solidRows={solidRows} " +
                          $"singleRows={singleRows} splitRows={splitRows} darkRows={darkRows}");
        if (darkRows != 0) return false;
        // A "0" passes with one row of exactly two solid runs. A "1" needs at least three
        // single-run rows and no more split rows than single ones.
        return wide ? solidRows >= 1 : singleRows >= 3 && splitRows <= singleRows;
    }

    /// 检查能否从本进程文件取出图标, 取到的图标随即释放.
    public static bool ProbeIcon()
    {
        string path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path)) return false;
        // Asks for one icon at index 0. Success needs a positive count and at least one non-zero
        // handle.
        bool found = Win32.ExtractIconEx(path, 0, out var large, out var small, 1) > 0
                     && (large != IntPtr.Zero || small != IntPtr.Zero);
        if (large != IntPtr.Zero) Win32.DestroyIcon(large);
        // When both outputs share one handle, it is destroyed only once.
        if (small != IntPtr.Zero && small != large) Win32.DestroyIcon(small);
        return found;
    }

    /// 锁定位图读出 32bpp 像素, 按行距符号逐行拷成自顶向下的紧凑缓冲.
    static byte[] ReadPixels(IntPtr bitmap, int width, int height)
    {
        var rect = new GdiPlus.GpRect { X = 0, Y = 0, Width = width, Height = height };
        GdiPlus.BitmapData data = default;
        GdiPlus.Check(GdiPlus.GdipBitmapLockBits(bitmap, ref rect,
            1u /* 只读 */, GdiPlus.Format32bppArgb, ref data));
        try
        {
            int stride = data.Stride;
            if (stride == 0) throw new InvalidOperationException("位图行距为 0");
            // With a negative stride, output row y is read from offset (height-1-y)*|stride|, so
            // rows always come out top-down. Each output row keeps only width*4 bytes and drops
            // any stride padding.
            int abs = Math.Abs(stride);
            byte[] bgra = new byte[abs * height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);
            var rows = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int src = stride > 0 ? y * stride : (height - 1 - y) * abs;
                Buffer.BlockCopy(bgra, src, rows, y * width * 4, width * 4);
            }
            return rows;
        }
        finally { GdiPlus.GdipBitmapUnlockBits(bitmap, ref data); }
    }

    static void DrawPlate(IntPtr graphics, int width, int height, OverlayBackground background, float fontSize)
    {
        var path = GdiPlus.CreatePath();
        try
        {
            // 圆角底板, 圆角半径随字号.
            float radius = Math.Clamp(fontSize * 0.22f, 12f, 28f);
            // The rectangle is inset one pixel on every side of the buffer.
            GdiPlus.AddRoundRect(path, 1, 1, width - 2, height - 2, radius);
            // Dark gets its own color and every other background gets the second one. Alpha is
            // 0xF0 or 0xF5, so the plate is nearly opaque.
            uint argb = background == OverlayBackground.Dark ? 0xF0131B2Eu : 0xF5F8F9FFu;
            var brush = GdiPlus.CreateBrush(argb);
            try { GdiPlus.Check(GdiPlus.GdipFillPath(graphics, brush, path)); }
            finally { GdiPlus.GdipDeleteBrush(brush); }
        }
        finally { GdiPlus.DeletePath(path); }
    }
}
