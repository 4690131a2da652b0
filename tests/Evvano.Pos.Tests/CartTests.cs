using Bunit;
using Evvano.Pos.Ui.Components;

namespace Evvano.Pos.Tests;

public class CartTests
{
    [Fact]
    public async Task Sell_screen_rings_up_from_a_category_a_search_and_the_options_dialog()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<SellScreen>();

        await cut.Tap(".cats .pill", "حلويات");
        // The category pill filters the grid to that category's 3 products.
        Assert.Equal(3, cut.FindAll(".product").Count);
        await cut.Tap(".product .p-name", "تشيز كيك");

        await cut.Input(".search input", "لاتيه");
        await cut.Tap(".product .p-name", "لاتيه");
        await cut.Tap(".dialog .chip", "وسط");
        await cut.Tap(".dialog .chip", "شوت إضافي");
        await cut.Tap(".dialog .qty .qbtn", "+");
        await cut.Tap(".dialog-foot .btn");

        await cut.Tap(".line .qbtn", "+");
        await cut.Change(".cart-extra input", "بدون سكر");

        // Cheesecake 22 × 2 after the line's "+"; latte qty 2 from the dialog at 16 + 3 (medium) +
        // 4 (shot) = 23 each; total 90.
        Assert.Equal(2 * 22 + 2 * (16 + 3 + 4), r.S.Cart.Total);
        Assert.Equal("وسط، شوت إضافي", r.S.Cart.Lines[1].OptionsText);
        Assert.Equal("بدون سكر", r.S.Cart.Note);
        await cut.Tap(".cart-head .btn");
        Assert.True(r.S.Cart.IsEmpty);
    }

    [Fact]
    public async Task A_cashiers_bill_discount_takes_a_supervisors_pin_and_the_receipt_names_her()
    {
        await using var cafe = await Cafe.Start();
        // Selling as staff 3 (pin 3333), who needs another staff member's approval for a discount.
        using var r = await Register.Selling(cafe, 3, "3333");
        r.Add("تشيز كيك", 2);
        using var ui = r.Ui();
        var cut = ui.Render<DiscountDialog>();

        await cut.Tap(".quick .chip", "10%");
        await cut.Tap(".dialog-foot .btn.primary");
        await cut.Tap(".approve-dialog .chip", "نورة");
        await cut.Keys(".approve-dialog .nkey", "2222");
        await cut.Tap(".approve-dialog .pinpad .btn");
        // 10% of 44 = 4.40, approved with staff 2's pin; the total becomes 39.60.
        cut.WaitForAssertion(() => Assert.Equal(4.40m, r.S.Cart.Discount));

        var receipt = await r.S.Checkout("card", null);
        Assert.Equal("نورة", receipt!.ApprovedBy);
        Assert.Equal(39.60m, receipt.Total);
        Assert.Equal("خصم 10%", receipt.DiscountNote);
    }

    [Fact]
    public async Task A_discount_nobody_approved_stops_the_checkout()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe, 3, "3333");
        r.Add("تشيز كيك", 2);
        // The cart takes an unapproved discount; only checkout refuses it and records no sale.
        Assert.Null(r.S.Cart.SetOrderDiscount(4, null));
        Assert.Null(await r.S.Checkout("cash", null));
        Assert.Equal("الخصم يحتاج موافقة مشرف", r.S.Notice!.Text);
        Assert.Empty(r.S.TodaySales());
    }

    [Fact]
    public async Task Loyalty_dialog_finds_the_member_and_the_reward_is_redeemed_with_the_synced_sale()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        r.Add("لاتيه");
        r.Add("تشيز كيك");
        using var ui = r.Ui();
        var cut = ui.Render<LoyaltyDialog>();

        await cut.Input("input[inputmode=tel]", "0501234567");
        await cut.Tap(".dialog-foot .btn.primary");
        cut.WaitForAssertion(() => Assert.Equal(250, r.S.Cart.Member?.Balance));
        await cut.Tap(".loy-reward", "خصم 10 ريال");
        cut.WaitForAssertion(() => Assert.Equal(10m, r.S.Cart.RewardApplied));

        // Latte 16 + cheesecake 22 − reward 10 = 28; after sync: 250 − 80 spent + 28 earned, one
        // point per riyal paid.
        Assert.Equal(28m, (await r.S.Checkout("card", null))!.Total);
        await Wait.Until(() => r.S.PendingCount == 0);
        Assert.Equal(250 - 80 + 28, cafe.Demo.Loyalty.Members.Single(m => m.Phone == "0501234567").Points);
    }

    [Fact]
    public async Task Loyalty_redeems_points_enrols_new_phones_and_attaches_offline()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        r.Add("لاتيه");
        r.Add("تشيز كيك");
        Assert.Equal("رقم الجوال غير صحيح (05xxxxxxxx)", await r.S.FindMember("12345"));
        // The international form with spaces is accepted for the same number.
        Assert.Null(await r.S.FindMember("+966 50 123 4567"));
        // Redeeming points: 250 points give 25 off.
        Assert.Null(await r.S.ApplyReward(null, true));
        Assert.Equal((25m, "استبدال 250 نقطة"), (r.S.Cart.RewardApplied, r.S.Cart.RewardNote));

        r.S.Cart.Clear();
        r.Add("تشيز كيك");
        // An unknown phone with a name enrols a new member; it is not Found until the sale syncs,
        // then earns 22 for a 22 sale.
        Assert.Null(await r.S.FindMember("0559876543", "ليان"));
        Assert.False(r.S.Cart.Member!.Found);
        await r.S.Checkout("cash", null);
        await Wait.Until(() => r.S.PendingCount == 0);
        var joined = cafe.Demo.Loyalty.Members.Single(m => m.Phone == "0559876543");
        Assert.Equal(("ليان", 22), (joined.Name, joined.Points));

        // With the server gone, lookup still attaches the member (marked offline), but redemption
        // needs the network.
        await cafe.DisposeAsync();
        r.Add("تشيز كيك");
        Assert.Null(await r.S.FindMember("0501234567"));
        Assert.True(r.S.MemberOffline);
        Assert.Equal("الاستبدال يحتاج نت. البيعة تقدر تكمل بدون المكافأة", await r.S.ApplyReward(2, false));
    }
}
