/*
 * Draws receipt content top to bottom onto a Gray8 bitmap, with _y as the cursor. Each drawing
 * method wraps text with Wrap and measures and positions it with Shape. Shape splits text into
 * bidi runs, picks a fallback font per glyph and shapes each piece with HarfBuzz. Before drawing,
 * each method calls Grow so the bitmap is tall enough below the cursor, then advances _y. Snapshot
 * crops the bitmap to _y and thresholds it to pure black and white. The shaper cache is static and
 * shared by all canvases.
 */
using System.Collections.Concurrent;
using System.Text;
using QRCoder;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Evvano.Pos.Printing;

/// <summary>
/// ورقة الإيصال: حبر أسود على ورق أبيض بعرض الطابعة بالنقاط، تطول مع الرسم
/// من فوق لتحت. السطور من اليمين لليسار، والإنجليزي والأرقام تنقرأ من اليسار.
/// </summary>
public sealed class ReceiptCanvas(int dots) : IDisposable
{
    /// <summary>
    /// Margin applies on both sides, so dots = 576 leaves a Width of 564.
    /// </summary>
    const float Margin = 6;
    /// <summary>
    /// One SKShaper per typeface, shared by all canvases and never removed.
    /// </summary>
    static readonly ConcurrentDictionary<SKTypeface, SKShaper> Shapers = new();

    /// <summary>
    /// The bitmap starts 1024 rows tall; Grow replaces it when more room is needed.
    /// </summary>
    SKBitmap _bmp = Paper(dots, 1024);
    /// <summary>
    /// The canvas is created lazily and set back to null whenever the bitmap is replaced.
    /// </summary>
    SKCanvas? _g;
    /// <summary>
    /// _y is the top of the next line in pixels; every drawing method advances it.
    /// </summary>
    float _y;
    readonly SKPaint _ink = new() { Color = SKColors.Black, IsAntialias = true };
    readonly SKPaint _white = new() { Color = SKColors.White, IsAntialias = true };

    float Width => dots - 2 * Margin;

    public void Space(int px) => _y += px;

    /// <summary>
    /// Each wrapped line is centred on its own width at x = (dots - w) / 2.
    /// </summary>
    public void Center(string? text, float size, SKTypeface? font = null)
        => Lines(text, size, font ?? Fonts.Regular, Width, w => (dots - w) / 2);

    /// <summary>العنوان يمين والقيمة يسار؛ لو ما وسعهم سطر نزلت القيمة لسطرها.</summary>
    public void Row(string? label, string? value, float size, SKTypeface? labelFont = null, SKTypeface? valueFont = null)
    {
        labelFont ??= Fonts.Regular;
        valueFont ??= Fonts.Regular;
        if (!Blank(label) && !Blank(value))
        {
            var l = Shape(label!, size, labelFont);
            var v = Shape(value!, size, valueFont);
            // Label and value share a line when their widths plus a one-font-size gap fit. At size
            // 20, 300 + 20 + 200 = 520 ≤ 564, so they fit.
            if (l.Width + size + v.Width <= Width)
            {
                var g = Grow(LineHeight(size));
                // The label is right-aligned against the right margin, and the value starts at the
                // left margin.
                Draw(g, l, dots - Margin - l.Width, size, _ink);
                Draw(g, v, Margin, size, _ink);
                _y += LineHeight(size);
                return;
            }
        }
        // This path also handles a blank label or value, because Lines skips blank text.
        Lines(label, size, labelFont, Width, w => dots - Margin - w);
        Lines(value, size, valueFont, Width, _ => Margin);
    }

    /// <summary>
    /// The indent narrows the wrap width and shifts lines in from the right edge.
    /// </summary>
    public void Sub(string? text, float size, float indent = 0)
        => Lines(text, size, Fonts.Regular, Width - indent, w => dots - Margin - indent - w);

    public void Divider()
    {
        _y += 8;
        var g = Grow(2);
        // Dashes are 7 px wide every 12 px; the last one is clipped to the margin.
        for (var x = Margin; x < dots - Margin; x += 12)
            g.DrawRect(x, _y, Math.Min(7, dots - Margin - x), 2, _ink);
        _y += 10;
    }

    /// <summary>نص أبيض في مربع أسود بالوسط (رقم الفاتورة).</summary>
    public void Badge(string? text, float size)
    {
        if (Blank(text)) return;
        // Text wraps at Width - size to leave room for the padding of 0.3 × size on each side.
        var lines = Wrap(text!, size, Fonts.Bold, Width - size).Select(t => Shape(t, size, Fonts.Bold)).ToList();
        var pad = size * 0.3f;
        var w = lines.Max(l => l.Width) + 2 * pad;
        var h = lines.Count * LineHeight(size) + 2 * pad;
        _y += 4;
        var g = Grow(h);
        g.DrawRect((dots - w) / 2, _y, w, h, _ink);
        _y += pad;
        foreach (var l in lines)
        {
            Draw(g, l, (dots - l.Width) / 2, size, _white);
            _y += LineHeight(size);
        }
        _y += pad + 4;
    }

    /// <summary>رمز QR بالوسط، كل خانة بعدد صحيح من النقاط حتى تطلع حادة.</summary>
    public void Qr(string text, int sizePx)
    {
        if (Blank(text)) return;
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var m = data.ModuleMatrix;
        var n = m.Count;
        // Module size is sizePx / n, but never below min(3, Width / n) or 1. For n = 33 and sizePx
        // = 50: 50 / 33 = 1, min(3, 17) = 3, so modules are 3 px.
        var px = Math.Max(sizePx / n, Math.Min(3, (int)Width / n));
        if (px < 1) px = 1;
        var x0 = (dots - n * px) / 2;
        var g = Grow(n * px);
        // This paint has no antialiasing, so module edges stay solid black.
        using var black = new SKPaint { Color = SKColors.Black };
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n; c++)
                if (m[r][c]) g.DrawRect(x0 + c * px, _y + r * px, px, px, black);
        _y += n * px;
    }

    /// <summary>
    /// الصورة بطول المرسوم بالضبط، أبيض وأسود بلا رمادي. العتبة فوق النص
    /// حتى لا تضيع نقاط الحروف والخطوط الرفيعة في الخط الصغير.
    /// </summary>
    public SKBitmap Snapshot()
    {
        var h = Math.Max(1, (int)MathF.Ceiling(_y));
        var outp = Paper(dots, h);
        var src = _bmp.GetPixelSpan();
        var dst = outp.GetPixelSpan();
        // The cutoff of 180 turns light antialiased edges into ink. A pixel of 150 prints black
        // here, although PrintService's cutoff of 128 would have dropped it.
        for (var y = 0; y < Math.Min(h, _bmp.Height); y++)
            for (var x = 0; x < dots; x++)
                dst[y * outp.RowBytes + x] = src[y * _bmp.RowBytes + x] < 180 ? (byte)0 : (byte)255;
        return outp;
    }

    public void Dispose()
    {
        _g?.Dispose();
        _bmp.Dispose();
        _ink.Dispose();
        _white.Dispose();
    }

    // ---------- سطور ----------

    void Lines(string? text, float size, SKTypeface font, float width, Func<float, float> left)
    {
        if (Blank(text)) return;
        foreach (var t in Wrap(text!, size, font, width))
        {
            var s = Shape(t, size, font);
            // Grow runs before Draw so the canvas covers the line. left receives the shaped width
            // to pick x.
            Draw(Grow(LineHeight(size)), s, left(s.Width), size, _ink);
            _y += LineHeight(size);
        }
    }

    /// <summary>
    /// LineHeight: size 18 gives ceil(27.9) = 28.
    /// </summary>
    static float LineHeight(float size) => MathF.Ceiling(size * 1.55f);

    void Draw(SKCanvas g, Shaped s, float x, float size, SKPaint paint)
    {
        if (s.Parts.Count == 0) return;
        using var b = new SKTextBlobBuilder();
        foreach (var p in s.Parts) b.AddPositionedRun(p.Glyphs, p.Font, p.Points);
        using var blob = b.Build();
        // The baseline sits 1.08 × size below the line top. An empty blob draws nothing.
        if (blob != null) g.DrawText(blob, x, _y + size * 1.08f, paint);
    }

    /// <summary>يكسر السطر عند المسافات حتى يوسعه العرض، والكلمة الأطول من السطر تنكسر بالحروف.</summary>
    static List<string> Wrap(string text, float size, SKTypeface font, float width)
    {
        var lines = new List<string>();
        // CR is dropped and text splits on LF. Empty paragraphs add no line, so blank lines
        // vanish.
        foreach (var para in text.Replace("\r", "").Split('\n'))
        {
            var rest = para.TrimEnd();
            while (rest.Length > 0 && Shape(rest, size, font).Width > width)
            {
                var cut = -1;
                // Keeps the last space whose prefix still fits. A space at index 0 ends the
                // search.
                for (var i = rest.IndexOf(' '); i > 0; i = rest.IndexOf(' ', i + 1))
                {
                    if (Shape(rest[..i].TrimEnd(), size, font).Width > width) break;
                    cut = i;
                }
                if (cut <= 0)
                {
                    // Breaks by characters, keeping at least one so the loop always makes progress
                    // even when one glyph is wider than width.
                    cut = 1;
                    while (cut < rest.Length && Shape(rest[..(cut + 1)], size, font).Width <= width) cut++;
                    // Moves the cut past a high surrogate so a surrogate pair is never split.
                    if (char.IsHighSurrogate(rest[cut - 1]) && cut < rest.Length) cut++;
                }
                lines.Add(rest[..cut].TrimEnd());
                rest = rest[cut..].TrimStart();
            }
            if (rest.Length > 0) lines.Add(rest);
        }
        return lines;
    }

    record Part(SKFont Font, ushort[] Glyphs, SKPoint[] Points);
    record Shaped(List<Part> Parts, float Width);

    /// <summary>
    /// يقطع السطر قطعًا بالاتجاه (BidiText) ويرصها من اليمين: أول قطعة منطقيًا على اليمين.
    /// كل قطعة تتشكل بـ HarfBuzz حتى تتصل الحروف، والحرف الناقص من الخط ياخذ خطًا بديلًا.
    /// </summary>
    static Shaped Shape(string text, float size, SKTypeface face)
    {
        // In text that is not purely left-to-right, runs are reversed so the logically first run
        // is laid out rightmost.
        var runs = BidiText.Runs(text);
        if (!BidiText.IsLtrOnly(text)) runs.Reverse();
        var parts = new List<Part>();
        float x = 0;
        foreach (var run in runs)
        {
            var segs = ByFont(run.Text, face);
            // Font segments inside a right-to-left run are reversed because parts are placed left
            // to right.
            if (run.Rtl) segs.Reverse();
            foreach (var (seg, tf) in segs)
            {
                var font = new SKFont(tf, size) { Subpixel = true };
                using var buf = new HarfBuzzSharp.Buffer();
                buf.AddUtf16(seg);
                buf.Direction = run.Rtl ? HarfBuzzSharp.Direction.RightToLeft : HarfBuzzSharp.Direction.LeftToRight;
                buf.GuessSegmentProperties();
                var r = Shapers.GetOrAdd(tf, t => new SKShaper(t)).Shape(buf, font);
                // The lambda captures a copy of x, so each part's glyph points are offset by the
                // width placed before it.
                var at = x;
                parts.Add(new Part(font, r.Codepoints.Select(c => (ushort)c).ToArray(),
                    r.Points.Select(p => new SKPoint(p.X + at, p.Y)).ToArray()));
                x += r.Width;
            }
        }
        return new Shaped(parts, x);
    }

    /// <summary>يقسم القطعة حسب الخط اللي فيه حروفها.</summary>
    static List<(string, SKTypeface)> ByFont(string text, SKTypeface face)
    {
        var segs = new List<(string, SKTypeface)>();
        var sb = new StringBuilder();
        SKTypeface? cur = null;
        foreach (var rune in text.EnumerateRunes())
        {
            var cp = rune.Value;
            // Codepoints in these ranges always go through Fonts.For against the base face instead
            // of staying in the current fallback.
            var rtl = cp is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFEFF;
            // Other characters stay in the current typeface while it has the glyph, so digits and
            // spaces do not split segments.
            var tf = cur != null && !rtl && Fonts.Has(cur, cp) ? cur : Fonts.For(face, cp);
            if (cur != null && tf != cur) { segs.Add((sb.ToString(), cur)); sb.Clear(); }
            cur = tf;
            sb.Append(rune.ToString());
        }
        if (cur != null) segs.Add((sb.ToString(), cur));
        return segs;
    }

    /// <summary>القلم على مسافة h من المكان الحالي؛ الورقة تطول لو لزم.</summary>
    SKCanvas Grow(float h)
    {
        // One extra row of slack. The bitmap takes the larger of need and double its height: 1024
        // with need 1100 becomes 2048.
        var need = (int)MathF.Ceiling(_y + h) + 1;
        if (need > _bmp.Height)
        {
            var bigger = Paper(dots, Math.Max(need, _bmp.Height * 2));
            // Same width and format, so a raw span copy keeps the drawing, and the new rows stay
            // white from Paper.
            _bmp.GetPixelSpan().CopyTo(bigger.GetPixelSpan());
            _g?.Dispose();
            _bmp.Dispose();
            _bmp = bigger;
            _g = null;
        }
        return _g ??= new SKCanvas(_bmp);
    }

    static SKBitmap Paper(int w, int h)
    {
        // One byte per pixel, the layout that Snapshot and PrintService index directly.
        var b = new SKBitmap(new SKImageInfo(w, h, SKColorType.Gray8, SKAlphaType.Opaque));
        b.Erase(SKColors.White);
        return b;
    }

    static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
}
