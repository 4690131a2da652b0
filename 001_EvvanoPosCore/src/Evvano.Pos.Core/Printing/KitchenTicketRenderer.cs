/*
 * Draws a kitchen ticket as a bitmap: the order type, code, optional customer and pickup time, and
 * creation time, then one bold row per item with its quantity and options, and an optional note.
 * The paper width and the local-time format come from ReceiptRenderer and ReceiptBuilder.
 */
using System.Globalization;
using Evvano.Pos.Offline;
using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>ورقة التحضير كصورة.</summary>
public static class KitchenTicketRenderer
{
    public static SKBitmap Render(KitchenTicket t, PaperWidth paper)
    {
        var dots = ReceiptRenderer.Dots(paper);
        var k = dots / 576f;
        // Sizes are designed for 576 dots. On 58 mm paper k≈0.667 is floored at 0.78, so S(48) =
        // round(37.44) = 37.
        float S(float px) => MathF.Round(px * Math.Max(k, 0.78f));

        using var g = new ReceiptCanvas(dots);
        g.Space(6);
        g.Center(t.IsPreorder ? "طلب مسبق" : "طلب كاشير", S(24), Fonts.Medium);
        g.Center(t.Code, S(48), Fonts.Bold);
        if (t.Customer != null) g.Center(t.Customer, S(26), Fonts.Medium);
        if (t.PickupAt != null) g.Center($"الوصول {t.PickupAt}", S(24));
        g.Center(ReceiptBuilder.LocalTime(t.CreatedAt), S(20));
        g.Divider();

        foreach (var item in t.Items)
        {
            g.Row(item.Name, "×" + item.Qty.ToString(CultureInfo.InvariantCulture), S(30), Fonts.Bold, Fonts.Bold);
            if (item.Options != null) g.Sub(item.Options, S(24), 16);
        }
        if (!string.IsNullOrWhiteSpace(t.Note))
        {
            g.Divider();
            g.Sub("ملاحظة: " + t.Note, S(26));
        }
        g.Space(10);
        return g.Snapshot();
    }
}
