using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evvano.Pos.Api;

/// <summary>بند في الفاتورة — بالصيغة اللي الـJS يطبعها (name/options/qty/unit/total).
/// الخصم إن وُجد يطلع هنا (discount = مبلغ سالب، discountText = وصفه) ويتطرح
/// من الـtotal، عشان الفاتورة تظهر تفصيل الخصم مضاف لـPOS.refreshOrder.</summary>
public record ReceiptItem(
    string Name,
    string Options,
    int Qty,
    decimal Unit,
    decimal Total,
    string? NameEn = null,
    string? OptionsEn = null,
    decimal Discount = 0m,
    string? DiscountText = null);

/// <summary>فاتورة مُنشأة — نفس شكل ريسيت الـJS بالضبط.</summary>
public record Receipt(
    int Id,
    string Code,
    string At,                       // ISO
    ReceiptCafe Cafe,
    ReceiptBranch Branch,
    string Cashier,
    string? Customer,
    string? Note,
    List<ReceiptItem> Items,
    decimal Total,                   // المدفوع بعد الخصم، شامل VAT، بالهللة
    decimal Vat,                     // ضريبة المبيعات 15% من المدفوع — بالهللة
    decimal Subtotal,                // التوريد من المدفوع — بالهللة
    decimal VatRate,
    string Method,                   // cash | card | split | credit
    decimal? CashGiven,              // نقدي: المدفوع مع العميل (يُحسب الباقي)
    decimal? Change,
    string? Qr,                      // QR إقرار الفاتورة المشفّر — المنصة كتبه
    int? CallNo = null,
    string? CallUrl = null,          // رابط الموظف/الآدمن — يجيه المنصة في الـappSync
    // مبلغ الخصم الورقي — بالهللة، موجب (0 = فاتورة بلا خصم).
    // الإجمالي قبل خصم الورقة: Gross = Total + Discount.
    decimal Discount = 0m,
    string? DiscountNote = null,
    decimal? CashPart = null,        // تقسيم كاش+شبكة
    decimal? CardPart = null,
    // ── فواتير الائتمان ──
    // Kind: null = عادي، "credit" = دين على العميل، "settle" = سداد دين
    // لفاتورة أخرى (RefInvoice). الدين يُخصم من أرباح الدورة حتى يتسدد.
    string? Kind = null,
    string? RefInvoice = null,       // كود الفاتورة الأصلية للسداد
    string? RefAt = null,
    string? Reason = null,
    string? ApprovedBy = null)
{
    /// <summary>الدين — العميل مديون للكافيه (استحقاق: يُعترف بالربح عند التحصيل).</summary>
    [JsonIgnore] public bool IsCredit => Kind == "credit";
    /// <summary>الإجمالي قبل خصم الورقة (الصافي + الخصم) — للعرض فقط.</summary>
    [JsonIgnore] public decimal Gross => Total + Discount;
}
