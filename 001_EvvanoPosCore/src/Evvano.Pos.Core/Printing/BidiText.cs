using System.Text;

namespace Evvano.Pos.Printing;

/// <summary>
/// ترتيب العرض للكلام المختلط عربي/إنجليزي على الطابعة الحرارية.
///
/// الحل: نقسم السطر قطعًا بالاتجاه، وكل قطعة تعرف اتجاهها.
/// </summary>
/// <remarks>
/// منطق خالص بدون أي مكتبة.
/// </remarks>
public static class BidiText
{
    /// <summary>قطعة بعينها: نصها وايش اتجاهها.</summary>
    public record Run(string Text, bool Rtl);

    /// <summary>
    /// Covers the Hebrew and Arabic script blocks and the Arabic presentation forms.
    /// </summary>
    static bool IsRtl(char c) => (c >= 0x0590 && c <= 0x08FF)   // عربي/عبري ...
                              || (c >= 0xFB1D && c <= 0xFDFF)   // عروض
                              || (c >= 0xFE70 && c <= 0xFEFF);  // عروض متصلة

    static bool IsLtr(char c) => char.IsAsciiLetterOrDigit(c) || (char.IsLetterOrDigit(c) && !IsRtl(c))
        || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.DecimalDigitNumber;

    /// <summary>
    /// يفك السطر إلى قطع بالاتجاه. المسافات والرموز المشتركة تتبع اللي قبلها.
    /// الرموز الرقمية (- + × / . , : %) داخل قطعة لاتينية وبعدها حرف لاتيني أو رقم
    /// تبقى مع القطعة اللاتينية.
    /// </summary>
    public static List<Run> Runs(string text)
    {
        var runs = new List<Run>();
        if (string.IsNullOrEmpty(text)) return runs;

        var cur = new StringBuilder();
        bool? curRtl = null;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Spaces and shared symbols have no direction of their own and join whatever run is
            // current.
            bool? r = IsRtl(c) ? true : IsLtr(c) ? false : null;   // المحايد ما له اتجاه بنفسه
            bool conn = r == null && curRtl == false && i + 1 < text.Length && IsLtr(text[i + 1])
                && c is '-' or '+' or '×' or '/' or '.' or ',' or ':' or '%';
            if (conn) r = false;
            if (r != null && curRtl != null && r != curRtl) Flush(runs, cur, curRtl.Value);
            if (r != null) curRtl = r;
            cur.Append(c);
        }
        // A line made only of neutral characters becomes a single RTL run.
        Flush(runs, cur, curRtl ?? true);
        return runs;
    }

    static void Flush(List<Run> runs, StringBuilder sb, bool rtl)
    {
        if (sb.Length == 0) return;
        var s = sb.ToString();
        sb.Clear();
        // الفراغ والرمز اللي قبل الخط العربي (البند: اسم وسعر، "نقدي ×3 + مقسّم") يتبع العربي — ما يرمي السعر للطرف
        if (!rtl)
        {
            // Example: "Pepsi - " before Arabic becomes "Pepsi" as LTR and " - " as RTL. An LTR
            // run made only of spaces and symbols is kept whole.
            var t = s.TrimEnd().TrimEnd('-', '+', '×', '/', ':', ',').TrimEnd();
            if (t.Length < s.Length && t.Length > 0) { runs.Add(new Run(t, false)); runs.Add(new Run(s[t.Length..], true)); return; }
        }
        runs.Add(new Run(s, rtl));
    }

    /// <summary>سطر ما فيه ولا حرف من اليمين لليسار؟</summary>
    public static bool IsLtrOnly(string text) => !text.Any(IsRtl);
}
