/*
 * Drives the sales panel and the void dialog through bUnit against a live cafe server and a
 * register with its shift open. Each test then checks what the session recorded and what reached
 * the server or a stub printer. Every test starts its own server and register, and the using
 * declarations dispose them in reverse order.
 */
using Bunit;
using Evvano.Pos.Printing;
using Evvano.Pos.Ui.Components;
using ReceiptPrinter;

namespace Evvano.Pos.Tests;

public class SalesTests
{
    [Fact]
    public async Task Sales_panel_totals_the_day_previews_the_receipt_and_reprints_it_marked()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        r.Add("قهوة سعودية");
        var cash = (await r.S.Checkout("cash", null))!;
        r.Add("تشيز كيك");
        var card = (await r.S.Checkout("card", null))!;
        using var ui = r.Ui();
        var cut = ui.Render<SalesPanel>();

        // Two sales give the count of 2. The coffee sold for 10 and the cheesecake for 22 give the
        // two amounts.
        Assert.Equal(["2", "10.00 ر.س", "22.00 ر.س"], cut.FindAll(".sales-sum b").Select(b => b.TextContent));
        // With no row picked, the preview is of the card sale, the last one rung up, embedded as a
        // base64 PNG data URI.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(r.S.Print.Preview(card)), cut.Find(".receipt-img").GetAttribute("src"));
        // No printer has been saved yet, so the print button only raises a notice.
        await cut.Tap(".receipt-view .btn.primary");
        Assert.Equal("ما فيه طابعة محددة. اخترها من الإعدادات", r.S.Notice!.Text);

        // Port 0 lets the stub take a free port, which is read back through printer.Port when the
        // printer settings are saved.
        using var printer = new StubPrinter(0, Path.Combine(r.Dir, "printed"));
        r.S.SavePrinter(new PrinterSettings { Kind = PrinterKind.Network, Host = "127.0.0.1", Port = printer.Port, OpenDrawerOnCash = true });
        // Picking the cash sale's row switches the preview to it before the reprint.
        await cut.Tap(".sale-row", cash.Code);
        await cut.Tap(".receipt-view .btn.primary");
        var job = await printer.NextJob();
        using var marked = ReceiptRenderer.Render(cash, PaperWidth.Mm80, reprint: true);
        // The reprint must match the height of the receipt rendered with reprint: true, because
        // the mark changes its height. The drawer stays shut even though OpenDrawerOnCash is set
        // and the sale was paid in cash.
        Assert.Equal((marked.Height, false), (job.Height, job.Drawer));
        Assert.Equal("تمت إعادة الطباعة", r.S.Notice!.Text);
    }

    [Fact]
    public async Task Void_dialog_returns_a_sale_with_a_supervisors_pin_and_a_second_return_is_refused()
    {
        await using var cafe = await Cafe.Start();
        // User 3 with PIN 3333 runs the register. The return below is approved on a separate pad
        // by a supervisor picked by name, with that supervisor's own PIN.
        using var r = await Register.Selling(cafe, 3, "3333");
        r.Add("تشيز كيك");
        // The cheesecake's 22 is split with 10 in cash, which leaves 12 on the card. The refund
        // mirrors these amounts.
        await r.S.Checkout("split", 10, 10);
        var sale = r.S.TodaySales().Single();
        using var ui = r.Ui();
        LocalVoid? done = null;
        var cut = ui.Render<VoidDialog>(p => p.Add(d => d.Sale, sale).Add(d => d.OnDone, v => done = v));

        await cut.Tap(".chip", "خطأ في الطلب");
        await cut.Tap(".dialog-foot .btn");
        await cut.Tap(".approve-dialog .chip", "نورة");
        await cut.Keys(".approve-dialog .nkey", "2222");
        await cut.Tap(".approve-dialog .pinpad .btn");
        cut.WaitForAssertion(() => Assert.NotNull(done));

        // The credit note number is the sale code with a CN- prefix. The refund splits 10 cash and
        // 12 card exactly as the sale was paid.
        Assert.Equal(("CN-A1-000121", "خطأ في الطلب", "نورة", 10m, 12m),
            (done!.CreditNo, done.Payload.Reason, done.Receipt.ApprovedBy, done.CashAmount, done.CardAmount));
        var t = r.S.ShiftTotals;
        // Expected(100) stays at 100 because the 10 taken in cash and the 10 refunded in cash
        // cancel out.
        Assert.Equal((10m, 12m, 1, 100m), (t.CashRefunds, t.CardRefunds, t.RefundCount, t.Expected(100)));
        // Voiding the same sale again returns null and sets an error notice instead of issuing a
        // second credit note.
        Assert.Null(await r.S.VoidSale(sale, "مرة ثانية", r.S.Supervisors.First(s => s.Name == "نورة")));
        Assert.Equal("الفاتورة A1-000121 مرتجعة من قبل", r.S.Notice!.Text);
        await Wait.Until(() => cafe.Demo.Voids.Count == 1, 25); // a return made while its sale goes up waits one sync round
    }
}
