using Bunit;
using Evvano.Pos.Ui.Components;

namespace Evvano.Pos.Tests;

public class CheckoutTests
{
    [Fact]
    public async Task Pay_dialog_takes_a_quick_cash_amount_numbers_the_sale_and_gives_the_change()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        // Kitchen turned on so the paid sale also appears on the kitchen board.
        r.S.SaveKitchen(new KitchenSettings { Enabled = true });
        r.Add("قهوة سعودية");
        r.Add("تشيز كيك");
        using var ui = r.Ui();
        var cut = ui.Render<PayDialog>(p => p.Add(d => d.Method, "cash"));

        await cut.Tap(".quick .chip", "50");
        await cut.Tap(".dialog-foot .btn");
        cut.WaitForAssertion(() => Assert.NotNull(r.S.LastReceipt));

        var receipt = r.S.LastReceipt!;
        // 10 + 22 = 32; 50 − 32 = 18 change; VAT inside the price at 15%: 32 × 15 / 115 = 4.17.
        Assert.Equal(("A1-000121", 32m, 50m, 18m, 4.17m), (receipt.Code, receipt.Total, receipt.CashGiven, receipt.Change, receipt.Vat));
        Assert.True(r.S.Cart.IsEmpty);
        Assert.Equal("A1-000121", r.S.TodaySales().Single().InvoiceNo);
        Assert.Equal("A1-000121", r.S.KitchenOpen().Single().Code);
    }

    [Fact]
    public async Task Checkout_needs_a_shift_refuses_short_cash_and_bad_splits_and_the_shift_adds_up()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        Assert.Null(await r.S.Login(1, "1111"));
        r.Add("تشيز كيك");
        // No sale is allowed before a shift is opened.
        Assert.Null(await r.S.Checkout("card", null));
        Assert.Equal("افتح الوردية أول", r.S.Notice!.Text);
        r.S.OpenShift(100);

        Assert.Null(await r.S.Checkout("cash", 20));
        Assert.Equal("المبلغ المستلم أقل من الإجمالي", r.S.Notice!.Text);
        // For split, the second number is cash handed over and the third is the cash part; the
        // cash part must be below the total and not above the cash handed over.
        Assert.Null(await r.S.Checkout("split", null, 22));
        Assert.Equal("اكتب الجزء النقدي (أقل من الإجمالي)، والباقي ينخصم شبكة", r.S.Notice!.Text);
        Assert.Null(await r.S.Checkout("split", 5, 10));
        Assert.Equal("المبلغ المستلم أقل من الجزء النقدي", r.S.Notice!.Text);

        var split = await r.S.Checkout("split", 20, 10);
        // Cheesecake 22: 10 cash + 12 card; 20 handed over − 10 = 10 change.
        Assert.Equal((10m, 12m, 10m), (split!.CashPart, split.CardPart, split.Change));
        r.Add("قهوة سعودية");
        await r.S.Checkout("card", null);
        r.Add("قهوة سعودية");
        var cash = await r.S.Checkout("cash", null);
        // Cash with no amount is taken as exact, so change is 0; this is the third sale, 123.
        Assert.Equal(("A1-000123", 0m), (cash!.Code, cash.Change));

        var t = r.S.ShiftTotals;
        // Cash 10 (split) + 10 = 20, card 12 + 10 = 22; expected drawer = 100 float + 20 cash =
        // 120.
        Assert.Equal((3, 20m, 22m, 1, 1, 1), (t.Count, t.Cash, t.Card, t.CashCount, t.CardCount, t.SplitCount));
        Assert.Equal(120m, t.Expected(100));
    }
}
