using System.Text;
using Evvano.Pos.Printing;
using Evvano.Pos.Sales;
using Microsoft.Data.Sqlite;

namespace Evvano.Pos.Tests;

public class RulesTests
{
    static readonly OptionGroup Size = new(1, "الحجم", true, false, [new(1, "صغير", 0, true), new(2, "وسط", 3, false), new(3, "كبير", 5, false)]);
    static readonly OptionGroup Extras = new(2, "إضافات", false, true, [new(4, "شوت إضافي", 4, false), new(5, "حليب شوفان", 3, false)]);
    static readonly Product Coffee = new(1, "قهوة سعودية", 10, "", true, []);
    static readonly Product Latte = new(2, "لاتيه", 16, "", true, [Size, Extras]);
    static readonly Product Cake = new(8, "تشيز كيك", 22, "", true, []);
    static readonly DeviceInfo Till = new(1, "الكاشير 1", "A1", new BranchInfo(1, "فرع العليا", "", "", ""),
        new CafeInfo("demo", "كافيه الديرة", "Al Deira Cafe", "", "310123456700003", "", 15, "", false), 120);
    static readonly DateTime At = new(2026, 1, 5, 9, 7, 3, DateTimeKind.Utc);

    static Cart CartOf(params (Product P, int Q)[] lines)
    {
        var c = new Cart();
        foreach (var (p, q) in lines) Assert.Null(c.Add(p, Cart.Defaults(p), q));
        return c;
    }

    static LocalSale Sold(Cart cart, int seq, string method, decimal? given = null, decimal? part = null, DeviceInfo? till = null) =>
        ReceiptBuilder.Build(cart, till ?? Till, 1, "عبدالله", "shift", seq, method, given, At, part);

    [Fact]
    public void Cart_validates_options_and_keeps_discounts_and_rewards_within_the_lines()
    {
        Assert.Equal("اختر الحجم", Cart.Validate(Latte, []));
        Assert.Equal("اختر خيارًا واحدًا من الحجم", Cart.Validate(Latte, [1, 2]));
        Assert.Equal("خيار غير صالح", Cart.Validate(Latte, [1, 99]));
        Assert.Null(Cart.Validate(Latte, [1, 4, 5]));
        var c = new Cart();
        Assert.Equal("كولد برو غير متوفر اليوم", c.Add(new Product(7, "كولد برو", 19, "", false, []), []));
        Assert.Equal("اختر الحجم", c.Add(Latte, [4]));

        Assert.Null(c.Add(Latte, [3, 4], 2));   // (16 + 5 + 4) × 2 = 50
        Assert.Null(c.Add(Coffee, [], 3));      // 30
        var latte = c.Lines[0];
        Assert.Equal("النسبة من 1 إلى 100", c.SetLineDiscount(latte, 101, null));
        Assert.Equal("الخصم أكبر من سعر الصنف 50.00", c.SetLineDiscount(latte, null, 51));
        Assert.Null(c.SetLineDiscount(latte, 10, null));
        Assert.Equal("الخصم أكبر من الإجمالي", c.SetOrderDiscount(75.01m, null));
        Assert.Equal("مبلغ الخصم غير صالح", c.SetOrderDiscount(-1, null));
        Assert.Null(c.SetOrderDiscountPct(60, null));   // 60% of what is left, 75
        Assert.Equal((80m, 50m, 30m), (c.Subtotal, c.Discount, c.Total));
        Assert.Equal("لاتيه خصم 10%، خصم 60%", c.DiscountNote);

        Assert.Equal("اختر العميل أول", c.SetReward(2, false, 10, null));
        c.SetMember(new LoyaltyCustomer(true, true, "سلمان", "0501234567"));
        Assert.Equal("المكافأة ما لها قيمة على هذا الطلب", c.SetReward(2, false, 0, null));
        Assert.Null(c.SetReward(2, false, 40, "مشروب مجاني"));
        Assert.Equal(0m, c.Total);                      // the reward never takes the bill below zero
        Assert.Null(c.Add(Coffee, []));                 // the lines changed: the quoted reward is dropped
        Assert.Equal((true, false, 40m), (c.RewardStale, c.HasReward, c.Total));

        c.Remove(latte);                                // 4 × 10 left: the bill discount is cut to 40
        Assert.Equal(40m, c.OrderDiscount);
        c.SetQty(c.Lines[0], 6);
        Assert.Equal(20m, c.Total);
        c.SetQty(c.Lines[0], 0);
        Assert.Equal((0m, false), (c.OrderDiscount, c.RewardStale));

        Assert.Null(c.Add(Latte, [3, 4], 2));
        Assert.Null(c.Add(Latte, [4, 3], 98));         // the same choice in another order: one line, up to 99
        Assert.Equal((1, 99), (c.Lines.Count, c.Lines[0].Qty));
        Assert.Null(c.SetReward(2, false, 10, null));
        c.SetMember(new LoyaltyCustomer(true, true, "منى", "0559876543"));   // another member: the reward was the first one's
        Assert.Equal((false, 2475m), (c.HasReward, c.Total));
    }

    [Fact]
    public void Payment_is_checked_and_a_built_sale_carries_its_change_and_parts()
    {
        const string part = "اكتب الجزء النقدي (أقل من الإجمالي)، والباقي ينخصم شبكة";
        Assert.Equal("اختر طريقة الدفع", ReceiptBuilder.CheckPayment(26, "credit", null, null));
        Assert.Equal("المبلغ المستلم أقل من الإجمالي", ReceiptBuilder.CheckPayment(26, "cash", 25.99m, null));
        Assert.Null(ReceiptBuilder.CheckPayment(26, "cash", null, null));
        Assert.Null(ReceiptBuilder.CheckPayment(26, "card", null, null));
        Assert.Equal(part, ReceiptBuilder.CheckPayment(26, "split", null, null));
        Assert.Equal(part, ReceiptBuilder.CheckPayment(26, "split", null, 26));
        Assert.Equal("المبلغ المستلم أقل من الجزء النقدي", ReceiptBuilder.CheckPayment(26, "split", 9, 10));
        Assert.Null(ReceiptBuilder.CheckPayment(26, "split", null, 10));

        var cart = CartOf((Latte, 1), (Coffee, 1));   // 26, VAT 15% inside: 3.39
        var cash = Sold(cart, 121, "cash", 50).Receipt;
        Assert.Equal(("A1-000121", 26m, 50m, 24m, 3.39m, 22.61m), (cash.Code, cash.Total, cash.CashGiven, cash.Change, cash.Vat, cash.Subtotal));
        Assert.Equal(0m, Sold(cart, 122, "cash").Receipt.Change);
        var split = Sold(cart, 123, "split", 20, 10);
        Assert.Equal((10m, 10m, 16m), (split.Receipt.Change, split.Receipt.CashPart, split.Receipt.CardPart));
        Assert.Equal((10m, 16m, 10m), (split.CashAmount, split.CardAmount, split.Payload.CashPart));
        var card = Sold(cart, 124, "card");
        Assert.Null(card.Receipt.Change);
        Assert.Equal((0m, 26m), (card.CashAmount, card.CardAmount));
    }

    [Fact]
    public async Task Invoice_numbers_never_go_below_the_floor_nor_repeat_between_two_tills()
    {
        var dir = Directory.CreateTempSubdirectory("pos-").FullName;
        try
        {
            var db = Path.Combine(dir, "pos.db");
            var store = new LocalStore(db);
            Assert.Equal(121, store.NextInvoiceSeq(120));
            Assert.Equal(122, store.NextInvoiceSeq(0));
            Assert.Equal(123, store.NextInvoiceSeq(122));
            Assert.Equal(501, store.NextInvoiceSeq(500));
            var other = new LocalStore(db);
            Assert.Equal(501, other.InvoiceSeq);
            var seqs = await Task.WhenAll(Enumerable.Range(0, 40).Select(i => Task.Run(() => (i % 2 == 0 ? store : other).NextInvoiceSeq(0))));
            Assert.Equal(Enumerable.Range(502, 40), seqs.Order());

            Assert.Equal("A1-000121", ReceiptBuilder.InvoiceNo("A1", 121));
            Assert.Equal((999, 1000, 1, 1000), (ReceiptBuilder.CallNoOf(999), ReceiptBuilder.CallNoOf(1000),
                ReceiptBuilder.CallNoOf(1001), ReceiptBuilder.CallNoOf(2000)));
            var pager = Till.Cafe with { Pager = true };
            Assert.Equal((121, "https://demo.pager.example/call/r1"), ReceiptBuilder.Call(pager, 1121, "r1"));
            Assert.Equal((7, "https://call.example/call/r1"), ReceiptBuilder.Call(pager with { CallBase = "https://call.example/" }, 7, "r1"));
            Assert.Equal((null, null), ReceiptBuilder.Call(Till.Cafe, 7, "r1"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    static (int, string)[] Tlv(string? base64)
    {
        var b = Convert.FromBase64String(base64!);
        var fields = new List<(int, string)>();
        for (var i = 0; i < b.Length; i += 2 + b[i + 1]) fields.Add((b[i], Encoding.UTF8.GetString(b, i + 2, b[i + 1])));
        return [.. fields];
    }

    [Fact]
    public void Vat_qr_is_a_tlv_of_seller_vat_number_time_total_and_vat()
    {
        Assert.Equal([(1, "كافيه الديرة"), (2, "310123456700003"), (3, "2026-01-05T09:07:03Z"), (4, "57.50"), (5, "7.50")],
            Tlv(ZatcaTlv.Build("كافيه الديرة", "310123456700003", At.ToLocalTime(), 57.5m, 7.5m)));
        var sale = Sold(CartOf((Latte, 1), (Coffee, 1)), 121, "card");
        Assert.Equal([(4, "26.00"), (5, "3.39")], Tlv(sale.Receipt.Qr)[3..]);
        Assert.Null(Sold(CartOf((Coffee, 1)), 122, "card", till: Till with { Cafe = Till.Cafe with { VatNumber = "" } }).Receipt.Qr);
    }

    static BidiText.Run R(string text, bool rtl) => new(text, rtl);

    [Fact]
    public void Bidi_runs_split_mixed_lines_by_direction()
    {
        Assert.Equal([R("لاتيه ", true), R("Latte 16.50", false), R(" ", true), R("ر.س", true)], BidiText.Runs("لاتيه Latte 16.50 ر.س"));
        Assert.Equal([R("نقدي ×", true), R("3", false), R(" + ", true), R("مقسّم", true)], BidiText.Runs("نقدي ×3 + مقسّم"));
        Assert.Equal([R("خصم ", true), R("10%", false)], BidiText.Runs("خصم 10%"));
        Assert.Equal([R("Iced Latte - 2x", false)], BidiText.Runs("Iced Latte - 2x"));
        Assert.Empty(BidiText.Runs(""));
        Assert.True(BidiText.IsLtrOnly("Iced Latte - 2x"));
        Assert.False(BidiText.IsLtrOnly("Latte لاتيه"));
    }

    [Fact]
    public void Shift_totals_count_split_in_cash_and_card_and_take_refunds_off()
    {
        var cake = CartOf((Cake, 1));
        Assert.Null(cake.SetOrderDiscount(2, null));
        var split = Sold(CartOf((Coffee, 3)), 3, "split", null, 10);
        LocalSale[] sales = [Sold(CartOf((Coffee, 2)), 1, "cash", 50), Sold(CartOf((Latte, 1)), 2, "card"), split, Sold(cake, 4, "cash")];
        var refund = ReceiptBuilder.BuildCredit(split, Till, 1, "عبدالله", 1, "عبدالله", "طلب خطأ", "shift", At);
        Assert.Equal("CN-A1-000003", refund.CreditNo);

        var t = ShiftTotals.Of([.. sales], [refund]);
        Assert.Equal((4, 50m, 36m, 2, 1, 1), (t.Count, t.Cash, t.Card, t.CashCount, t.CardCount, t.SplitCount));
        Assert.Equal((2m, 1), (t.Discounts, t.DiscountCount));
        Assert.Equal((10m, 20m, 1), (t.CashRefunds, t.CardRefunds, t.RefundCount));
        Assert.Equal((86m, 56m, 140m), (t.Total, t.Net, t.Expected(100)));
    }

    [Fact]
    public async Task Pin_lockout_counts_logins_and_approvals_together()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        Assert.Null(await r.S.Login(2, "2222"));   // online once: the PIN is now kept on the device
        r.S.Lock();
        for (var i = 0; i < 4; i++) Assert.Equal("الرمز غير صحيح", await r.S.Login(2, "0000"));
        Assert.Null(await r.S.Login(2, "2222"));   // the right PIN clears the count
        r.S.Lock();

        for (var i = 0; i < 2; i++) Assert.Equal("الرمز غير صحيح", (await r.S.Approve(2, "0000")).Error);
        for (var i = 0; i < 2; i++) Assert.Equal("الرمز غير صحيح", await r.S.Login(2, "0000"));
        Assert.Equal("محاولات كثيرة. حاول بعد 5 دقائق", await r.S.Login(2, "0000"));
        Assert.Equal("محاولات كثيرة. حاول بعد 5 دقيقة", await r.S.Login(2, "2222"));
        Assert.Equal("محاولات كثيرة. حاول بعد 5 دقيقة", (await r.S.Approve(2, "2222")).Error);
        Assert.Equal("فهد ما عنده صلاحية الموافقة", (await r.S.Approve(3, "3333")).Error);
        Assert.Null(await r.S.Login(1, "1111"));
        r.S.Lock();
        for (var i = 0; i < 4; i++) Assert.Equal("الرمز غير صحيح", await r.S.Login(3, "0000"));   // refused by the server: counted too
        Assert.Equal("محاولات كثيرة. حاول بعد 5 دقائق", await r.S.Login(3, "0000"));
    }

    [Fact]
    public async Task Sync_numbers_above_the_server_rejects_unknown_products_resends_once_and_holds_voids()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        await Wait.Until(() => cafe.Demo.Shifts.Count == 1);
        for (var i = 0; i < 2; i++)   // rung online on this device's series: the server is at 122
            await r.S.Api!.Sell(new SaleIn(Cart.NewRef(), [new(1, 1, [])], "card", null, null, null, null));

        r.Add("قهوة سعودية");
        Assert.Equal("A1-000121", (await r.S.Checkout("cash", null))!.Code);
        await Wait.Until(() => r.S.RejectedCount == 1 && r.S.Device!.LastInvoice == 122);
        Assert.Equal("رقم الفاتورة A1-000121 مستخدم لبيعة ثانية", r.S.TodaySales().Single(s => s.InvoiceNo == "A1-000121").Error);
        r.Add("تشيز كيك");
        Assert.Equal("A1-000123", (await r.S.Checkout("card", null))!.Code);

        r.S.Cart.Add(new Product(99, "صنف محذوف", 5, "", true, []), []);
        await r.S.Checkout("cash", null);
        await Wait.Until(() => r.S.RejectedCount == 2 && cafe.Demo.Sales.Count == 3);
        var gone = r.S.TodaySales().Single(s => s.InvoiceNo == "A1-000124");
        Assert.Equal("صنف غير معروف في المنيو (رقم 99)", gone.Error);
        Assert.NotNull(await r.S.VoidSale(gone, "صنف محذوف", null));

        // the reply for A1-000123 got lost: it goes again, and the server keeps one sale
        var store = new LocalStore(Path.Combine(r.Dir, "pos.db"));
        var sent = r.S.TodaySales().Single(s => s.InvoiceNo == "A1-000123");
        var t0 = DateTime.UtcNow;
        store.MarkSale(sent.ClientRef, SaleSync.Pending);
        r.S.Kick();
        await Wait.Until(() => r.S.LastSyncAt > t0 && store.Sale(sent.ClientRef)!.Status == SaleSync.Synced);
        Assert.Equal((sent.ServerId, 3), (store.Sale(sent.ClientRef)!.ServerId, cafe.Demo.Sales.Count));
        // the void of the rejected sale waits for it: not sent, not rejected
        Assert.Empty(cafe.Demo.Voids);
        Assert.Equal(SaleSync.Pending, r.S.VoidOf(gone.ClientRef)!.Status);
        Assert.Equal((1, 2), (r.S.PendingCount, r.S.RejectedCount));
    }
}
