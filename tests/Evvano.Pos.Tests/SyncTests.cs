/*
 * Checks that background sync uploads sales, shifts and returns in three cases. Uploads happen
 * right away when online, once the server is back after working offline, and after a retry when
 * the server rejected a sale.
 */
namespace Evvano.Pos.Tests;

public class SyncTests
{
    [Fact]
    public async Task A_sale_its_shift_and_its_return_reach_the_server_in_the_background()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        r.Add("لاتيه", 2);
        await r.S.Checkout("cash", 40);
        await Wait.Until(() => r.S.PendingCount == 0);
        var sale = cafe.Demo.Sales.Single();
        // Two lattes at 16 make 32, and 40 in cash leaves 8 in change.
        Assert.Equal(("A1-000121", 32m, 8m), (sale.Code, sale.Total, sale.Receipt.Change));
        Assert.Equal(100m, cafe.Demo.Shifts.Single().Payload.OpeningCash);

        await r.S.VoidSale(r.S.TodaySales().Single(), "طلب خطأ", null);
        await Wait.Until(() => r.S.PendingCount == 0);
        // The return's credit note, CN- plus the sale code, lands on the server's record of the
        // sale.
        Assert.Equal("CN-A1-000121", sale.VoidCode);
        await r.S.SyncNowLoud();
        Assert.Equal("كل المبيعات مرفوعة للسيرفر", r.S.Notice!.Text);
    }

    [Fact]
    public async Task Offline_sales_wait_on_the_device_and_go_up_with_the_closed_shift_when_the_server_is_back()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        // The server stops right after the shift opens, so both sales and the closed shift stay
        // pending on the device.
        await cafe.DisposeAsync();

        r.Add("تشيز كيك");
        await r.S.Checkout("cash", null);
        r.Add("قهوة سعودية");
        await r.S.Checkout("card", null);
        await Wait.Until(() => !r.S.Online);
        await r.S.SyncNowLoud();
        Assert.Equal("ما فيه اتصال. المبيعات محفوظة في الجهاز وترتفع أول ما يرجع النت", r.S.Notice!.Text);
        Assert.Equal(2, r.S.PendingCount);
        // Counting 120 closes the shift offline, and the closed shift goes up together with the
        // sales once the server is back.
        await r.S.CloseShift(120, null);

        await using var back = await Cafe.Start(cafe.Port);
        // Kick asks the session to sync against the restarted server.
        r.S.Kick();
        await Wait.Until(() => r.S.PendingCount == 0);
        Assert.Equal(["A1-000121", "A1-000122"], back.Demo.Sales.Select(s => s.Code));
        var shift = back.Demo.Shifts.Single().Payload;
        // The cheesecake (22) was paid in cash and the coffee (10) by card. Expected cash is the
        // 100 opening plus 22 = 122, against 120 counted.
        Assert.Equal((22m, 10m, 2, 122m, 120m), (shift.CashSales, shift.CardSales, shift.SalesCount, shift.ExpectedCash, shift.CountedCash));
    }

    [Fact]
    public async Task A_rejected_sale_keeps_the_servers_reason_and_goes_up_when_retried()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        var desserts = cafe.Demo.Categories.Single(c => c.Name == "حلويات");
        var cake = desserts.Products.Single(p => p.Name == "تشيز كيك");
        // The cheesecake is removed from the server's menu only, so the register still sells it
        // from its cached menu and the upload fails.
        desserts.Products.Remove(cake);
        r.Add("تشيز كيك");
        await r.S.Checkout("card", null);
        await Wait.Until(() => r.S.RejectedCount == 1);
        // The server's rejection text is kept on the local sale.
        Assert.Equal("صنف غير معروف في المنيو (رقم 8)", r.S.TodaySales().Single().Error);

        desserts.Products.Add(cake);
        // With the product restored on the server, the retry uploads the sale and clears both
        // counts.
        await r.S.RetryRejected();
        await Wait.Until(() => r.S.PendingCount == 0 && r.S.RejectedCount == 0);
        Assert.Equal("A1-000121", cafe.Demo.Sales.Single().Code);
    }
}
