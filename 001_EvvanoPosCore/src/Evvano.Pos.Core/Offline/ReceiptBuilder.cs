/*
 * Builds sales, credit notes and pickup sales entirely on the device. Each builder computes the
 * invoice number, VAT, payment legs and an optional tax QR, then fills two views of one sale: a
 * SyncSale or SyncVoid for later upload, and a Receipt for printing, wrapped in a LocalSale or
 * LocalVoid. CheckPayment holds the rules that Pay relies on, since Pay rejects nothing itself.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Sales;

namespace Evvano.Pos.Offline;

/// <summary>بناء البيع والإيصال محلياً بلا خادم: رقم الفاتورة، الدفع، والإيصال للطباعة.</summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// Fixed +3 h with no daylight rule; LocalTime adds it to a UTC instant, so 21:30 UTC prints as
    /// 00:30 of the next day.
    /// </summary>
    public static readonly TimeSpan SaudiOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Pads the sequence to six digits: prefix A and seq 42 give A-000042; beyond 999999 the number
    /// simply grows longer.
    /// </summary>
    public static string InvoiceNo(string prefix, int seq)
        => prefix + "-" + seq.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

    public static string LocalTime(DateTime utc)
        => (utc.ToUniversalTime() + SaudiOffset).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>يُرجع null إن كان الدفع مقبولاً بلا التوجّه للخادم، وإلا رسالة الخطأ.</summary>
    public static string? CheckPayment(decimal total, string method, decimal? cashGiven, decimal? cashPart)
    {
        // Returns only the first failing rule; card needs nothing more, and cash with no amount
        // entered counts as exact cash.
        if (method != "cash" && method != "card" && method != "split") return "اختر طريقة الدفع";
        if (method == "cash" && cashGiven is { } cg && cg < total) return "المبلغ المستلم أقل من الإجمالي";
        if (method == "split")
        {
            // The cash part must lie strictly between zero and the total so both legs are
            // positive: a total of 50 allows 0.01 to 49.99.
            if (cashPart is not { } cp || cp <= 0 || cp >= total)
                return "اكتب الجزء النقدي (أقل من الإجمالي)، والباقي ينخصم شبكة";
            // Tendered cash is checked against the cash part, not the total: total 50, part 20 and
            // given 15 fails, while given 25 passes.
            if (cashGiven is { } g2 && g2 < cp) return "المبلغ المستلم أقل من الجزء النقدي";
        }
        return null;
    }

    /// <summary>المبلغ المقبوض والباقي والقطعتان النقدي/الشبكة للطريقة المختارة.</summary>
    private static (decimal? given, decimal? change, decimal? cash, decimal? card)
        Pay(decimal total, string method, decimal? cashGiven, decimal? cashPart)
    {
        // Missing tender means exact payment: given defaults to the total, so change is zero;
        // total 47 with 50 given returns change 3.
        if (method == "cash")
        {
            var g = cashGiven ?? total;
            return (g, g - total, null, null);
        }
        // Part 20 of a 50 total with 25 given yields change 5, cash leg 20 and card leg 30; card,
        // or split with no part, returns all nulls.
        if (method == "split" && cashPart is { } cp)
        {
            var g = cashGiven ?? cp;
            return (g, g - cp, cp, total - cp);
        }
        return (null, null, null, null);
    }

    public static LocalSale Build(Cart cart, DeviceInfo device, int cashierId, string cashierName,
        string shiftRef, int seq, string method, decimal? cashGiven, DateTime soldAtUtc, decimal? cashPart = null)
    {
        var invoice = InvoiceNo(device.Prefix, seq);
        var total = cart.Total;
        var rate = device.Cafe.VatRate;
        // The net on the receipt is total minus this VAT, so the cart total is treated as
        // tax-inclusive.
        var vat = Cart.VatOf(total, rate);
        var (given, change, cashAmt, cardAmt) = Pay(total, method, cashGiven, cashPart);

        var cafe = device.Cafe;
        // The tax QR is made only when the cafe has a VAT number; otherwise the receipt carries
        // none.
        var qr = string.IsNullOrWhiteSpace(cafe.VatNumber)
            ? null
            : ZatcaTlv.Build(cafe.Name, cafe.VatNumber, soldAtUtc, total, vat);
        var (callNo, callUrl) = Call(cafe, seq, cart.ClientRef);

        var sr = new SyncSale(
            cart.ClientRef, invoice, shiftRef, cashierId, soldAtUtc,
            cart.Lines.Select(l => new SyncLine(l.Product.Id, l.Qty, l.Options.Select(o => o.Id).ToList(), l.Unit, l.Discount)).ToList(),
            method, given, Clean(cart.CustomerName), Clean(cart.CustomerPhone), Clean(cart.Note), total,
            null, cart.Discount, cart.DiscountNote,
            cart.HasManualDiscount ? (cart.DiscountById ?? cashierId) : null,
            cashAmt,
            cart.HasReward ? cart.RewardId : null, cart.HasReward && cart.RewardRedeem);

        var receipt = new Receipt(0, invoice, LocalTime(soldAtUtc),
            new ReceiptCafe(cafe.Name, cafe.NameEn, cafe.VatNumber, cafe.CrNumber, cafe.Phone),
            new ReceiptBranch(device.Branch.Name, device.Branch.Phone, device.Branch.Address),
            cashierName, Clean(cart.CustomerName), Clean(cart.Note),
            cart.Lines.Select(l => new ReceiptItem(l.Product.Name, l.OptionsText, l.Qty, l.Unit, l.Gross,
                string.IsNullOrWhiteSpace(l.Product.NameEn) ? null : l.Product.NameEn, l.OptionsTextEn,
                l.Discount, l.DiscountText)).ToList(),
            total, vat, total - vat, rate,
            method, given, change, qr,
            callNo, callUrl,
            cart.Discount, cart.DiscountNote, cashAmt, cardAmt,
            null, null, null, null,
            cart.HasManualDiscount && cart.DiscountById is { } discountBy && discountBy != cashierId ? cart.DiscountByName : null);

        // Starts as Pending; the same ClientRef ties the sale, its sync record and any later
        // credit note.
        return new LocalSale(cart.ClientRef, invoice, shiftRef, cashierId, soldAtUtc, total, method, sr, receipt, SaleSync.Pending);
    }

    /// <summary>رقم إشعار الإرجاع: رقم فاتورة البيع مسبوقاً بـ CN-.</summary>
    public static string CreditNo(string invoiceNo) => "CN-" + invoiceNo;

    /// <summary>إرجاع محلي لفاتورة بيع بلا اتصال: إشعار إرجاع بنفس طرق الدفع، تلحقه المزامنة.</summary>
    public static LocalVoid BuildCredit(LocalSale sale, DeviceInfo device, int byId, string byName,
        int? approvedById, string? approvedByName, string reason, string shiftRef, DateTime atUtc)
    {
        var s = sale.Receipt;
        var cafe = device.Cafe;
        var creditNo = CreditNo(sale.InvoiceNo);
        var qr = string.IsNullOrWhiteSpace(cafe.VatNumber)
            ? null
            : ZatcaTlv.Build(cafe.Name, cafe.VatNumber, atUtc, s.Total, s.Vat);
        // Copies the original receipt, so lines, totals and payment legs reprint unchanged while
        // call number, tender and change are cleared; the QR uses the credit time with the
        // original amounts.
        var receipt = s with
        {
            Code = creditNo, At = LocalTime(atUtc), Cashier = byName, Qr = qr,
            CallNo = null, CallUrl = null, CashGiven = null, Change = null,
            Kind = "credit", RefInvoice = sale.InvoiceNo, RefAt = s.At, Reason = reason,
            ApprovedBy = approvedById is { } ab && ab != byId ? approvedByName : null,
        };
        var sr = new SyncVoid(sale.ClientRef, creditNo, atUtc, reason, byId, byName, approvedById, approvedByName, shiftRef);
        return new LocalVoid(sale.ClientRef, creditNo, sale.InvoiceNo, shiftRef, atUtc,
            s.Total, sale.CashAmount, sale.CardAmount, sr, receipt);
    }

    /// <summary>إيصال بيع محلي لطلب مسبق: يحمل رقمه، ويُرسل بيعاً يربط الطلب به.</summary>
    public static LocalSale BuildPickup(LiveOrder order, DeviceInfo device, int cashierId, string cashierName,
        string shiftRef, int seq, string method, decimal? cashGiven, DateTime soldAtUtc, decimal? cashPart = null)
    {
        // A fresh client reference is made instead of reusing the order's; order.Id in the sync
        // record links the sale to the order.
        var clientRef = Cart.NewRef();
        var invoice = InvoiceNo(device.Prefix, seq);
        var total = order.Total;
        var rate = device.Cafe.VatRate;
        var vat = Cart.VatOf(total, rate);
        var (given, change, cashAmt, cardAmt) = Pay(total, method, cashGiven, cashPart);

        var cafe = device.Cafe;
        var qr = string.IsNullOrWhiteSpace(cafe.VatNumber)
            ? null
            : ZatcaTlv.Build(cafe.Name, cafe.VatNumber, soldAtUtc, total, vat);

        var note = "طلب مسبق " + order.Code + (Clean(order.Note) is { } extra ? " · " + extra : "");

        var receipt = new Receipt(0, invoice, LocalTime(soldAtUtc),
            new ReceiptCafe(cafe.Name, cafe.NameEn, cafe.VatNumber, cafe.CrNumber, cafe.Phone),
            new ReceiptBranch(device.Branch.Name, device.Branch.Phone, device.Branch.Address),
            cashierName, Clean(order.Customer), note,
            order.Items.Select(i => new ReceiptItem(i.Name, i.Options, i.Qty, i.Unit, i.Total,
                null, null, 0, null)).ToList(),
            total, vat, total - vat, rate,
            method, given, change, qr,
            null, null, 0, null, cashAmt, cardAmt, null, null, null, null, null);

        var sr = new SyncSale(
            clientRef, invoice, shiftRef, cashierId, soldAtUtc,
            order.Items.Where(i => i.ProductId != null).Select(i => new SyncLine(i.ProductId!.Value, i.Qty,
                new List<int>(), i.Unit, 0)).ToList(),
            method, given, null, null, null, total,
            order.Id, 0, null, null, cashAmt, null, false);

        return new LocalSale(clientRef, invoice, shiftRef, cashierId, soldAtUtc, total, method, sr, receipt);
    }

    /// <summary>رقم الاستدعاء ورابط الطلب حين يكون الجرس مفعّلاً: الرقم يدور من 1 إلى 1000
    /// حسب تسلسل الفاتورة. null إن لم يُفعَّل الجرس أو غاب مرجع الطلب.</summary>
    public static (int? callNo, string? callUrl) Call(CafeInfo cafe, int seq, string? clientRef)
    {
        if (!cafe.Pager || string.IsNullOrWhiteSpace(clientRef))
            return (null, null);
        // Trailing slashes are trimmed so the joined link has one slash; with no base set, a
        // default host is built from the cafe slug.
        var baseUrl = string.IsNullOrWhiteSpace(cafe.CallBase)
            ? $"https://{cafe.Slug}.pager.example"
            : cafe.CallBase.TrimEnd('/');
        return (CallNoOf(seq), $"{baseUrl}/call/{clientRef}");
    }

    /// <summary>
    /// Maps a sequence onto 1 to 1000: 999 stays 999, 1000 stays 1000, 1001 becomes 1 and 2500
    /// becomes 500.
    /// </summary>
    public static int CallNoOf(int seq) => seq % 1000 == 0 ? 1000 : seq % 1000;

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
