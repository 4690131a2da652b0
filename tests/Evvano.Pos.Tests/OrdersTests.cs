using AngleSharp.Dom;
using Bunit;
using Evvano.Pos.Ui.Components;

namespace Evvano.Pos.Tests;

public class OrdersTests
{
    static CafeServer.Order Order(Cafe cafe, string code) => cafe.Demo.Live.First(o => o.Code == code);
    static CafeServer.Booking Booking(Cafe cafe, string code) => cafe.Demo.Booked.First(b => b.Code == code);

    /// <summary>Presses the button once the card or row holding <paramref name="holder"/> shows it.</summary>
    static Task Press(IRenderedComponent<OrdersPanel> cut, string holder, string label, string cards = "article, .brow") =>
        Tap(cut, () => cut.FindAll(cards).Where(c => c.TextContent.Contains(holder)).SelectMany(c => c.QuerySelectorAll("button"))
            .FirstOrDefault(b => string.Join(' ', b.TextContent.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) == label));

    /// <summary>Background loops re-render the panel: find and click in one go on the renderer.</summary>
    internal static async Task Tap<T>(IRenderedComponent<T> cut, Func<IElement?> find) where T : Microsoft.AspNetCore.Components.IComponent
    {
        // The element is looked up again inside InvokeAsync, because a re-render after the wait
        // may have replaced it.
        cut.WaitForState(() => find() is not null, TimeSpan.FromSeconds(15));
        await cut.InvokeAsync(() => find()!.ClickAsync(new()));
    }

    [Fact]
    public async Task A_new_pre_order_rings_and_goes_from_accept_to_ready_to_handed_over_paid_or_paid_at_the_till()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<OrdersPanel>();
        // The first live load must land before the new order, or the order would not count as new.
        await Wait.Until(() => r.S.Live is not null);
        var rang = 0;
        r.S.Alert += () => rang++;
        var code = (await cafe.Panel("orders", new { customer = "سارة", items = new[] { new { p = 1, q = 2 } } })).GetProperty("code").GetString()!;
        r.S.KickLive();
        // One ring for the new order; NewOrders 3 = two seeded orders plus this one.
        await Wait.Until(() => rang == 1 && r.S.NewOrders == 3);

        // Paid on the app: accept (onto the kitchen board), ready, hand over; no sale at the till.
        await Press(cut, "P-101", "قبول");
        Assert.Equal("accepted", Order(cafe, "P-101").Status);
        // Accepting puts the order's items on the kitchen board; ready takes it off.
        Assert.Equal([("لاتيه", 2), ("تشيز كيك", 1)], r.S.KitchenOpen().Single(t => t.Code == "P-101").Items.Select(i => (i.Name, i.Qty)));
        await Press(cut, "P-101", "جاهز");
        Assert.Equal("ready", Order(cafe, "P-101").Status);
        Assert.DoesNotContain(r.S.KitchenOpen(), t => t.Code == "P-101");
        await Press(cut, "P-101", "تسليم");
        Assert.Equal("picked", Order(cafe, "P-101").Status);
        Assert.Empty(r.S.TodaySales());

        // Pay-later: handing over takes the cash and becomes a local sale that syncs against the order.
        await Press(cut, code, "قبول");
        await Press(cut, code, "تسليم");
        await Tap(cut, () => cut.Find(".pay-btns .cash"));
        await cut.InvokeAsync(() => cut.Find(".pay-dialog input").Input("50"));
        await Tap(cut, () => cut.Find(".pay-dialog .dialog-foot .btn"));
        // 50 handed over for 20 gives 30 change; no printer is chosen, so no receipt is printed.
        Assert.Equal($"تم تسليم الطلب {code} بفاتورة A1-000121. الباقي 30.00 ر.س. ما طلع إيصال: ما فيه طابعة محددة", r.S.Notice!.Text);
        var sale = r.S.TodaySales().Single();
        Assert.Equal((20m, "cash"), (sale.Total, sale.Method));
        // The sale syncs against the order, which then gets its SaleId and is paid.
        await Wait.Until(() => Order(cafe, code).SaleId is not null);
        Assert.True(Order(cafe, code) is { Status: "picked", Paid: true });
        Assert.DoesNotContain(r.S.OpenOrders, o => o.Code == code);
    }

    [Fact]
    public async Task Bookings_are_approved_on_the_chosen_table_declined_with_a_reason_seated_and_marked_no_show()
    {
        await using var cafe = await Cafe.Start();
        // Three bookings on top of the two seeded ones make the 5 pending.
        foreach (var (name, party, time) in new[] { ("لمى", 4, "10:00"), ("سعد", 2, "14:00"), ("دانة", 2, "18:00") })
            await cafe.Panel("bookings", new { customer = name, party, time });
        using var r = await Register.Selling(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<OrdersPanel>();
        await Wait.Until(() => r.S.PendingBookings == 5);
        await Tap(cut, () => cut.FindAll(".tab").Single(t => t.TextContent.Contains("الحجوزات")));

        // Picking a table before confirming; B-106 confirmed without a pick ends up on table 1.
        await Press(cut, "B-105", "طاولة 3 6 كراسي · داخلي");
        await Press(cut, "B-105", "تأكيد الحجز");
        Assert.True(Booking(cafe, "B-105") is { Status: "approved", TableId: 3 });
        await Press(cut, "B-106", "تأكيد الحجز");
        Assert.True(Booking(cafe, "B-106") is { Status: "approved", TableId: 1 });

        await Press(cut, "B-107", "اعتذار");
        await Press(cut, "B-107", "ما فيه طاولات فاضية");
        await Press(cut, "B-107", "تأكيد الاعتذار");
        Assert.True(Booking(cafe, "B-107") is { Status: "declined", Reason: "ما فيه طاولات فاضية" });

        await Press(cut, "لمى", "حضر", ".brow");
        Assert.Equal("seated", Booking(cafe, "B-105").Status);
        // No-show needs a second press to confirm; the first leaves the booking approved.
        await Press(cut, "سعد", "لم يحضر", ".brow");
        Assert.Equal("approved", Booking(cafe, "B-106").Status);
        await Press(cut, "سعد", "متأكد؟", ".brow");
        Assert.Equal("noshow", Booking(cafe, "B-106").Status);
    }

    [Fact]
    public async Task Rejections_no_shows_and_what_the_server_refuses_reach_the_cashier()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<OrdersPanel>();
        await Wait.Until(() => r.S.NewOrders == 2 && r.S.PendingBookings == 2);
        // Copy kept from before the rejection, used below to send an action the server will
        // refuse.
        var stale = r.S.OpenOrders.Single(o => o.Code == "P-102");

        await Press(cut, "P-102", "اعتذار");
        await Press(cut, "P-102", "الصنف خلص");
        await Press(cut, "P-102", "تأكيد الاعتذار");
        Assert.True(Order(cafe, "P-102") is { Status: "rejected", Reason: "الصنف خلص" });
        Assert.Equal("تم الاعتذار عن الطلب P-102", r.S.Notice!.Text);

        await Press(cut, "P-101", "جاهز مباشرة");
        await Press(cut, "P-101", "لم يحضر");
        await Press(cut, "P-101", "متأكد؟ لم يحضر");
        Assert.Equal("noshow", Order(cafe, "P-101").Status);

        Assert.False(await r.S.OrderOp(stale, "accept"));
        // The server's refusal reaches the cashier as a Warn notice naming the order's state.
        Assert.Equal(("الطلب P-102 حالته «معتذر عنه»، ما ينفع هذا الإجراء", NoticeKind.Warn), (r.S.Notice!.Text, r.S.Notice.Kind));
        var party4 = r.S.Bookings.Single(b => b.Code == "B-103");
        // Table 1 is refused for this party of 4, and the booking stays pending.
        Assert.False(await r.S.BookingOp(party4, "approve", tableId: 1));
        Assert.Equal("اختر طاولة فاضية تكفي الحجز", r.S.Notice!.Text);
        Assert.Equal("pending", Booking(cafe, "B-103").Status);
    }
}
