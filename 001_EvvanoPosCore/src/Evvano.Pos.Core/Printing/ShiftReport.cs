/*
 * Draws a shift report bitmap: an X report while the shift is open and a Z report once it is
 * closed. It prints who opened and closed the shift, sale counts with cash and card amounts,
 * discounts, refunds and net, and then reconciles the cash drawer from the opening, expected and
 * counted amounts. Money and time formatting and the paper width reuse the receipt helpers.
 */
using System.Globalization;
using Evvano.Pos.Offline;
using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>
/// تقرير الوردية كصورة — X والوردية مفتوحة وZ عند الإقفال.
/// </summary>
public static class ShiftReport
{
    public static SKBitmap Render(LocalShift s, ShiftTotals t, string cafe, string branch,
        string device, PaperWidth paper)
    {
        var dots = ReceiptRenderer.Dots(paper);
        var k = dots / 576f;
        float S(float px) => MathF.Round(px * Math.Max(k, 0.78f));

        using var g = new ReceiptCanvas(dots);

        g.Space(6);
        g.Center(cafe, S(34), Fonts.Bold);
        g.Center($"{branch} · {device}", S(22));

        g.Space(4);
        g.Center(s.IsOpen ? "تقرير X" : "تقرير Z", S(30), Fonts.Bold);
        g.Center(s.IsOpen ? "الوردية مفتوحة" : "إقفال الوردية", S(24), Fonts.Medium);

        g.Divider();
        g.Row("الفتح", Local(s.OpenedAt), S(22));
        g.Row("فتحها", s.OpenedByName, S(22), null, Fonts.Medium);
        if (s.ClosedAt is { } closed)
        {
            g.Row("الإقفال", Local(closed), S(22));
            g.Row("أقفلها", s.ClosedByName, S(22), null, Fonts.Medium);
        }

        g.Divider();
        g.Row("عدد المبيعات", t.Count.ToString(CultureInfo.InvariantCulture), S(24));
        // If any sale was split, both the cash and card labels get a split suffix, and a sub-line
        // gives the split count.
        g.Row(t.SplitCount > 0 ? $"نقدي ×{t.CashCount} + مقسّم" : $"نقدي ×{t.CashCount}",
            Money(t.Cash), S(24));
        g.Row(t.SplitCount > 0 ? $"شبكة ×{t.CardCount} + مقسّم" : $"شبكة ×{t.CardCount}",
            Money(t.Card), S(24));
        if (t.SplitCount > 0) g.Sub($"منها {t.SplitCount} بيعة مقسّمة نقد وشبكة", S(20), 16);
        g.Row("إجمالي المبيعات", $"{Money(t.Total)} ر.س", S(28), Fonts.Bold);
        if (t.DiscountCount > 0)
            g.Row($"الخصومات ×{t.DiscountCount}", Money(t.Discounts), S(22));

        if (t.RefundCount > 0)
        {
            g.Divider();
            g.Row($"المرتجع ×{t.RefundCount}", $"-{Money(t.Refunds)}", S(24), Fonts.Medium);
            if (t.CashRefunds > 0) g.Sub($"نقدًا {Money(t.CashRefunds)}", S(20), 16);
            if (t.CardRefunds > 0) g.Sub($"شبكة {Money(t.CardRefunds)}", S(20), 16);
            // The net line is printed only when there are refunds.
            g.Row("الصافي", $"{Money(t.Net)} ر.س", S(28), Fonts.Bold);
        }

        g.Divider();
        g.Row("مبلغ البداية", Money(s.OpeningCash), S(24));
        // A stored expected amount takes precedence. Otherwise it is computed from the totals and
        // the opening cash.
        var expected = s.ExpectedCash ?? t.Expected(s.OpeningCash);
        g.Row("المتوقع في الدرج", Money(expected), S(26), Fonts.Medium);
        if (s.CountedCash is { } counted)
        {
            g.Row("المعدود", Money(counted), S(26), Fonts.Medium);
            // A positive difference is labelled surplus, a negative one shortage, and zero plain
            // difference. The amount prints without a sign: counted 480 against expected 500
            // prints shortage 20.00.
            var diff = counted - expected;
            g.Row(diff == 0 ? "الفرق" : diff > 0 ? "زيادة" : "عجز",
                Money(Math.Abs(diff)), S(28), Fonts.Bold);
        }

        if (!string.IsNullOrWhiteSpace(s.Note))
        {
            g.Divider();
            g.Sub("ملاحظة: " + s.Note, S(21));
        }

        g.Space(6);
        // The print time is UTC now, passed through the same local-time formatter as the shift
        // times.
        g.Center($"طُبع {Local(DateTime.UtcNow)}", S(18));
        g.Space(8);
        return g.Snapshot();
    }

    /// <summary>
    /// These wrappers make the report format money and times exactly as receipts do.
    /// </summary>
    internal static string Money(decimal v) => ReceiptRenderer.Money(v);

    internal static string Local(DateTime d) => ReceiptBuilder.LocalTime(d);
}
