/*
 * Draws the sale or refund receipt and the printer test page as bitmaps on a ReceiptCanvas. It
 * also holds the money, payment-method and bilingual-label helpers that the kitchen and shift
 * renderers reuse. Render works from top to bottom: shop header, a title chosen by the refund flag
 * and VAT registration, invoice details, item lines, the discount and VAT breakdown, the total,
 * payment, the refund reason, a note, an optional call-number QR, the VAT QR and a footer. Every
 * size in Render passes through S, which scales from the 576-dot design width. Snapshot produces
 * the image before the canvas is disposed at method exit.
 */
using System.Globalization;
using QRCoder;
using SkiaSharp;
using Evvano.Pos.Api;

namespace Evvano.Pos.Printing;

/// <summary>
/// يرسم إيصال البيع والنداء وصفحة الاختبار بنفس الكود على الديسكتوب
/// والسيرفر — حتى لا تختلف النسخ المطبوعة عن النسخ المرسلة.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// A fixed en-US culture keeps digits and separators Latin whatever the machine culture is; for
    /// example, Money(1234.5) gives "1,234.50".
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    public static string Money(decimal v) => v.ToString("N2", En);

    /// <summary>
    /// Arabic label for a payment method code. Unknown codes are printed unchanged.
    /// </summary>
    public static string MethodAr(string method) => method switch
    {
        "cash"   => "نقدًا",
        "card"   => "شبكة",
        "online" => "إلكتروني",
        "split"  => "نقد وشبكة",
        "gift"   => "بطاقة هدية",
        _        => method,
    };

    /// <summary>
    /// English label for a payment method code. Unknown codes give an empty string, which Render
    /// uses to drop the English half of the payment line.
    /// </summary>
    public static string MethodEn(string method) => method switch
    {
        "cash"   => "Cash",
        "card"   => "Card",
        "online" => "Online",
        "split"  => "Cash + card",
        "gift"   => "Gift card",
        _        => "",
    };

    /// <summary>نص ثنائي اللغة — عربي ثم إنجليزي.</summary>
    public static string B(string ar, string en) => $"{ar} · {en}";

    /// <summary>
    /// Printable width in dots: 384 for 58 mm paper and 576 for any other width.
    /// </summary>
    public static int Dots(PaperWidth paper) => paper == PaperWidth.Mm58 ? 384 : 576;

    /// <summary>الإيصال كصورة — نفس الخط والتخطيط على كل الطابعات.</summary>
    public static SKBitmap Render(Receipt r, PaperWidth paper, bool reprint = false)
    {
        var dots = Dots(paper);
        var k = dots / 576f;
        // Sizes are designed for 576 dots. On 58 mm paper k≈0.667 is floored at 0.78, so S(30) =
        // round(23.4) = 23 instead of 20.
        float S(float px) => MathF.Round(px * Math.Max(k, 0.78f));

        using var g = new ReceiptCanvas(dots);

        g.Space(6);
        g.Center(r.Cafe.Name, S(38), Fonts.Bold);
        g.Center(r.Cafe.NameEn, S(22), Fonts.Medium);
        g.Center(r.Branch.Name, S(24));
        g.Center(r.Branch.Address, S(20));
        // The branch phone wins. The cafe phone is used only when the branch phone is null, not
        // when it is blank.
        var phone = r.Branch.Phone ?? r.Cafe.Phone;
        if (!string.IsNullOrWhiteSpace(phone)) g.Center($"{B("هاتف", "Tel")} {phone}", S(20));
        if (!string.IsNullOrWhiteSpace(r.Cafe.VatNumber))
            g.Center($"{B("الرقم الضريبي", "VAT No.")} {r.Cafe.VatNumber}", S(22));
        if (!string.IsNullOrWhiteSpace(r.Cafe.CrNumber))
            g.Center($"{B("السجل التجاري", "CR")} {r.Cafe.CrNumber}", S(20));

        g.Space(4);
        // A non-blank VAT number switches the title to tax invoice or credit note wording. Without
        // one, the plain sales or refund receipt titles are used.
        var vatPayer = !string.IsNullOrWhiteSpace(r.Cafe.VatNumber);
        if (r.IsCredit)
        {
            g.Center(vatPayer ? "إشعار دائن مبسط" : "إيصال مرتجع", S(26), Fonts.Bold);
            g.Center(vatPayer ? "Simplified Credit Note" : "Refund Receipt", S(21), Fonts.Medium);
        }
        else
        {
            g.Center(vatPayer ? "فاتورة ضريبية مبسطة" : "إيصال بيع", S(26), Fonts.Bold);
            g.Center(vatPayer ? "Simplified Tax Invoice" : "Sales Receipt", S(21), Fonts.Medium);
        }
        if (reprint) g.Center(B("نسخة معادة", "Reprint"), S(22), Fonts.Medium);

        g.Badge(r.Code, S(34));
        g.Row(B("التاريخ", "Date"), r.At, S(22));
        // قسيمة الإرجاع تذكر فاتورة البيع الأصلي حتى يجدها الخزنة.
        if (r.IsCredit)
        {
            g.Row(B("الفاتورة الأصلية", "Invoice"), r.RefInvoice, S(22), null, Fonts.Medium);
            if (!string.IsNullOrWhiteSpace(r.RefAt)) g.Row(B("تاريخها", "Issued"), r.RefAt, S(22));
        }
        if (!string.IsNullOrWhiteSpace(r.Cashier))
            g.Row(B("الكاشير", "Cashier"), r.Cashier, S(22), null, Fonts.Medium);
        if (!string.IsNullOrWhiteSpace(r.Customer)) g.Row(B("العميل", "Customer"), r.Customer, S(22), null, Fonts.Medium);

        g.Divider();
        foreach (var item in r.Items)
        {
            // السطر الأهم: اسم الصنف × الكمية والمبلغ — يكبر على كل الأوراق.
            g.Row($"{item.Name}  ×{item.Qty}", Money(item.Total), S(25), Fonts.Medium);
            g.Sub(item.NameEn, S(20), 16);
            g.Sub(item.Options, S(20), 16);
            g.Sub(item.OptionsEn, S(19), 16);
            if (item.Qty > 1) g.Sub($"{B("سعر الحبة", "each")} {Money(item.Unit)}", S(19), 16);
            if (item.Discount > 0)
                g.Row($"   {item.DiscountText ?? "خصم"} · Discount", $"-{Money(item.Discount)}", S(21));
        }

        g.Divider();
        if (r.Discount > 0)
        {
            // الخصم على مستويين: على سطر والباقي على الفاتورة كلها.
            var linesDiscount = r.Items.Sum(i => i.Discount);
            g.Row(B("الإجمالي قبل الخصم", "Before discount"), Money(r.Gross), S(23));
            // The invoice-level discount is whatever is left after the item discounts. A total
            // discount of 15 with item discounts of 10 prints an invoice discount row of 5. If
            // nothing is left, that row is omitted.
            if (r.Discount - linesDiscount > 0)
                g.Row(B("خصم الفاتورة", "Invoice discount"), $"-{Money(r.Discount - linesDiscount)}", S(23));
            g.Row(B("مجموع الخصم", "Total discount"), $"-{Money(r.Discount)}", S(23), Fonts.Medium);
            if (!r.IsCredit && !string.IsNullOrWhiteSpace(r.ApprovedBy))
                g.Row(B("وافق على الخصم", "Approved by"), r.ApprovedBy, S(20));
        }

        // الأسعار تأتي شاملة والضريبة مستخرجة منها — ونبيّن النسبة كما طُبقت حينها.
        if (r.Vat > 0)
        {
            g.Row(B("الإجمالي قبل الضريبة", "Total excl. VAT"), Money(r.Subtotal), S(23));
            // The rate prints with at most two decimals, so 15 shows as 15% and 12.5 as 12.5%.
            g.Row($"{B("ضريبة القيمة المضافة", "VAT")} {r.VatRate.ToString("0.##", En)}%", Money(r.Vat), S(23));
        }

        g.Row(r.IsCredit ? "المبلغ المرتجع شامل الضريبة" : "الإجمالي شامل الضريبة", $"{Money(r.Total)} ر.س",
            S(30), Fonts.Bold);
        g.Sub(r.IsCredit ? "Refund incl. VAT (SAR)" : "Total incl. VAT (SAR)", S(20));

        g.Space(4);
        var en = MethodEn(r.Method);
        // For an unknown method only the Arabic label, which is the raw code, is shown.
        g.Row(B(r.IsCredit ? "طريقة الإرجاع" : "طريقة الدفع",
                    r.IsCredit ? "Refunded by" : "Payment"),
            en.Length > 0 ? $"{MethodAr(r.Method)} {en}" : MethodAr(r.Method),
            S(23), null, Fonts.Medium);
        // The cash and card breakdown appears only when both parts have values.
        if (r.CashPart is { } cPart && r.CardPart is { } cdPart)
        {
            g.Row(B("نقدًا", "Cash"), Money(cPart), S(23));
            g.Row(B("شبكة", "Card"), Money(cdPart), S(23));
        }
        // Tendered cash and change print only for sales. When a cash part is set, they print only
        // if Change is above zero, so a split payment with null or zero change skips these rows.
        if (r.CashGiven is { } given && !r.IsCredit && !(r.CashPart.HasValue && r.Change is not > 0))
        {
            g.Row(B("المبلغ المستلم", "Paid"), Money(given), S(23));
            // A null change prints as 0.00.
            g.Row(B("الباقي", "Change"), Money(r.Change ?? 0), S(23), Fonts.Bold);
        }

        // مستند الإرجاع يذكر سبب الإرجاع — يراجعه المدير بعدها.
        if (r.IsCredit)
        {
            g.Divider();
            g.Row(B("سبب الإرجاع", "Reason"), r.Reason, S(22), null, Fonts.Medium);
            if (!string.IsNullOrWhiteSpace(r.ApprovedBy))
                g.Row(B("وافق عليه", "Approved by"), r.ApprovedBy, S(22));
        }
        if (!string.IsNullOrWhiteSpace(r.Note))
        {
            g.Divider();
            g.Sub("ملاحظة: " + r.Note, S(21));
        }

        // The call-number block needs both a call number and a non-blank URL.
        var callCode = r.CallNo is { } callNo && !string.IsNullOrWhiteSpace(r.CallUrl);
        if (callCode)
        {
            g.Divider();
            g.Center("رقم النداء · Call No.", S(24), Fonts.Medium);
            g.Center(r.CallNo!.Value.ToString(CultureInfo.InvariantCulture), S(64), Fonts.Bold);
            // The QR is 42% of the width: 241 dots on 576-dot paper and 161 on 384.
            g.Qr(r.CallUrl!, (int)(dots * 0.42f));
            g.Center("امسح الكود ونصفّر لك على جوالك", S(22), Fonts.Medium);
            g.Center("أول ما يجهز طلبك", S(22), Fonts.Medium);
            g.Center("Scan to get notified when it's ready", S(19));
            g.Divider();
        }

        if (!string.IsNullOrWhiteSpace(r.Qr))
        {
            g.Space(6);
            // When the call QR is also printed, the invoice QR shrinks to 32% (184 dots on 576)
            // and gets its own caption.
            g.Qr(r.Qr, (int)(dots * (callCode ? 0.32f : 0.42f)));
            if (callCode) g.Center("رمز الفاتورة الضريبية · VAT invoice QR", S(18));
        }
        g.Space(4);
        if (r.IsCredit) { g.Center("توقيع العميل: ____________", S(22)); g.Space(4); }
        g.Center("شكرًا لزيارتكم", S(24), Fonts.Medium);
        g.Center("Thank you for visiting", S(20));
        g.Center("cashier.example", S(18));
        g.Space(8); // مساحة للقص بعد السحب

        return g.Snapshot();
    }

    /// <summary>
    /// صفحة الاختبار — تفحص ترميز الحروف والعرض الفعلي للورق؛
    /// لو هذه الصفحة خرجت صحيحة فالطباعة جاهزة.
    /// </summary>
    public static SKBitmap TestPage(PaperWidth paper, string cafe, string device)
    {
        // Sizes here are passed unscaled, unlike Render, so on 58 mm paper the text keeps its
        // 576-dot sizes.
        using var c = new ReceiptCanvas(Dots(paper));
        c.Space(6);
        c.Center("صب لي كاشير", 36, Fonts.Bold);
        c.Center("صفحة اختبار الطابعة", 26, Fonts.Medium);
        c.Divider();
        c.Row("الكافيه", cafe, 24, null, Fonts.Medium);
        c.Row("الجهاز", device, 24, null, Fonts.Medium);
        c.Row("عرض الورق", paper == PaperWidth.Mm58 ? "58 mm" : "80 mm", 24);
        // This is local machine time, formatted with en-US digits.
        c.Row("الوقت", DateTime.Now.ToString("yyyy-MM-dd HH:mm", En), 24);
        c.Divider();
        c.Center("أبجد هوز حطي كلمن 0123456789", 24);
        c.Center("لو تقرأ هذا السطر واضح، الطابعة جاهزة ✓", 22);
        c.Space(10);
        return c.Snapshot();
    }
}
