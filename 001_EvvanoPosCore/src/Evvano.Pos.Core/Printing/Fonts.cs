using System.Collections.Concurrent;
using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>خطوط الإيصال من خطوط النظام: Noto Sans Arabic، وإلا أي خط فيه عربي.</summary>
public static class Fonts
{
    public static readonly SKTypeface Regular = Arabic(SKFontStyleWeight.Normal);
    public static readonly SKTypeface Medium = Arabic(SKFontStyleWeight.Medium);
    public static readonly SKTypeface Bold = Arabic(SKFontStyleWeight.Bold);

    static readonly ConcurrentDictionary<(SKTypeface, int), SKTypeface> Fallbacks = new();

    static SKTypeface Arabic(SKFontStyleWeight weight)
    {
        var style = new SKFontStyle(weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        var noto = SKFontManager.Default.MatchFamily("Noto Sans Arabic", style);
        if (noto != null && Has(noto, 'ع')) return noto;
        return SKFontManager.Default.MatchCharacter(null, style, null, 'ع') ?? SKTypeface.Default;
    }

    /// <summary>الخط اللي يرسم هذا الحرف: نفس الخط لو فيه، وإلا أقرب خط فيه بنفس السماكة.</summary>
    internal static SKTypeface For(SKTypeface face, int codepoint)
    {
        if (Has(face, codepoint)) return face;
        return Fallbacks.GetOrAdd((face, codepoint), k =>
            SKFontManager.Default.MatchCharacter(null, k.Item1.FontStyle, null, k.Item2) ?? k.Item1);
    }

    internal static bool Has(SKTypeface face, int codepoint)
    {
        using var f = new SKFont(face);
        return f.ContainsGlyph(codepoint);
    }
}
