/*
 * Checks the shift dialogs on a paired register: opening a shift with cash typed on the number
 * pad, and closing one from the shift panel after an X report. The close is then followed until
 * its report reaches the server.
 */
using Bunit;
using Evvano.Pos.Ui.Components;

namespace Evvano.Pos.Tests;

public class ShiftTests
{
    [Fact]
    public async Task Open_shift_dialog_opens_the_shift_with_the_cash_typed_on_the_pad()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        Assert.Null(await r.S.Login(3, "3333"));
        using var ui = r.Ui();
        var cut = ui.Render<OpenShiftDialog>();

        // Keys taps one pad key per character, the decimal point included, which gives 150.5.
        await cut.Keys(".nkey", "150.5");
        await cut.Tap(".dialog-foot .btn");

        Assert.Equal(150.5m, r.S.Shift!.OpeningCash);
        Assert.Equal("فهد", r.S.Shift.OpenedByName);
    }

    [Fact]
    public async Task Shift_panel_shows_the_x_report_then_closes_on_the_counted_cash_with_its_variance_and_syncs()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe, opening: 100);
        r.Add("تشيز كيك");
        // An opening of 100 plus a 22 cash sale (50 tendered) makes the expected cash 122.
        await r.S.Checkout("cash", 50);
        using var ui = r.Ui();
        var cut = ui.Render<ShiftPanel>();

        await cut.Tap(".btn-row .btn", "تقرير X");
        cut.WaitForAssertion(() => Assert.StartsWith("data:image/png;base64,", cut.Find(".receipt-img").GetAttribute("src")));
        // Producing the X report leaves the shift open.
        Assert.True(r.S.Shift!.IsOpen);

        await cut.Keys(".nkey", "120");
        // Counting 120 against the expected 122 shows a 2.00 shortfall, and the label runs
        // straight into the amount.
        Assert.Equal("عجز2.00 ر.س", cut.Find(".change").TextContent);
        await cut.Tap(".btn-row .btn.primary");
        cut.WaitForAssertion(() => Assert.Null(r.S.Shift));

        await Wait.Until(() => cafe.Demo.Shifts.SingleOrDefault()?.Payload.ClosedAt is not null);
        var z = cafe.Demo.Shifts.Single().Payload;
        // The server's closing report holds the same figures: 122 expected, 120 counted, 22 in
        // cash sales and 1 sale.
        Assert.Equal((122m, 120m, 22m, 1), (z.ExpectedCash, z.CountedCash, z.CashSales, z.SalesCount));
    }
}
