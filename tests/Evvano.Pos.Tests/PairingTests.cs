namespace Evvano.Pos.Tests;

public class PairingTests
{
    [Fact]
    public async Task Pairing_binds_the_register_and_pulls_device_staff_and_menu()
    {
        await using var cafe = await Cafe.Start();
        using var r = new Register(cafe.Template);
        await r.S.Start();
        Assert.Equal(PosStage.Pair, r.S.Stage);

        Assert.Equal("اكتب رابط الكافيه، مثل mycafe.shop.example", await r.S.Pair("http://", "123456"));
        Assert.Equal("رمز الربط غير صحيح", await r.S.Pair("demo", "999999"));
        Assert.Null(await r.S.Pair("https://demo.cafe.example/pos", "123 456"));

        Assert.Equal(PosStage.Login, r.S.Stage);
        Assert.Equal("الكاشير 1", r.S.Device!.Name);
        Assert.Equal(3, r.S.Staff.Count);
        Assert.NotEmpty(r.S.Catalog!.Categories);

        // Unpaired on the panel with a return still unsent: pairing to another cafe waits for it.
        Assert.Null(await r.S.Login(1, "1111"));
        r.S.OpenShift(100);
        r.Add("قهوة سعودية");
        await r.S.Checkout("card", null);
        await Wait.Until(() => r.S.PendingCount == 0);
        await cafe.Panel("devices/1/revoke");
        await r.S.VoidSale(r.S.TodaySales().Single(), "طلب خطأ", null);
        await Wait.Until(() => r.S.Stage == PosStage.Pair);
        Assert.Equal("فيه مبيعات ما ارتفعت لكافيه ثاني على هذا الجهاز. اربطه بنفس الكافيه أول", await r.S.Pair("closed", "111222"));
    }
}
