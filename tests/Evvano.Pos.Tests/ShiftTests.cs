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

        foreach (var key in new[] { "1", "5", "0", ".", "5" })
            cut.FindAll(".nkey").First(b => b.TextContent == key).Click();
        cut.Find(".dialog-foot .btn").Click();

        Assert.Equal(150.5m, r.S.Shift!.OpeningCash);
        Assert.Equal("فهد", r.S.Shift.OpenedByName);
    }
}
