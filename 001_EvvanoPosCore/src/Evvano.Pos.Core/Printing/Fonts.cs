using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>SKELETON</summary>
public static class Fonts
{
    public static readonly SKTypeface Regular = SKTypeface.Default;
    public static readonly SKTypeface Medium = SKTypeface.Default;
    public static readonly SKTypeface Bold = SKTypeface.Default;
}
