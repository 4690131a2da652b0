using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>SKELETON</summary>
public sealed class ReceiptCanvas(int dots) : IDisposable
{
    public void Space(int px) { }
    public void Center(string? text, float size, SKTypeface? font = null) { }
    public void Row(string? label, string? value, float size, SKTypeface? labelFont = null, SKTypeface? valueFont = null) { }
    public void Sub(string? text, float size, float indent = 0) { }
    public void Divider() { }
    public void Badge(string? text, float size) { }
    public void Qr(string text, int sizePx) { }
    public SKBitmap Snapshot() => new(dots, 1);
    public void Dispose() { }
}
