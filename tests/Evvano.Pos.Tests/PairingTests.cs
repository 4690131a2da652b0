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
    }
}
