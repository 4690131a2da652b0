/*
 * Covers how the session starts and signs staff in. A paired register reuses its cached device and
 * menu with the server down, and a register with nothing cached shows the offline screen until a
 * retry succeeds. Staff sign in on the login screen's PIN pad and lock back to it, and only
 * certain PINs are accepted offline.
 */
using Bunit;
using Evvano.Pos.Ui.Components;

namespace Evvano.Pos.Tests;

public class SignInTests
{
    [Fact]
    public async Task Start_reuses_the_cache_offline_and_a_first_start_with_the_server_down_retries_into_login()
    {
        await using var cafe = await Cafe.Start();
        using var paired = await Register.Paired(cafe);
        // The first session is disposed before a second one opens over the same data folder.
        paired.S.Dispose();
        // The token is read before the server stops, so that a fresh folder can be set up with it
        // below.
        var token = paired.Store.Get("device-token")!;
        await cafe.DisposeAsync();

        // The new register finds the device and menu cached in the folder, so it reaches Login
        // without the server.
        using var again = new Register(cafe.Template, paired.Dir);
        await again.S.Start();
        Assert.Equal(PosStage.Login, again.S.Stage);
        Assert.False(again.S.Online);
        Assert.Equal("الكاشير 1", again.S.Device!.Name);
        Assert.NotEmpty(again.S.Catalog!.Categories);

        // Paired, but nothing cached yet.
        var blank = Directory.CreateTempSubdirectory("pos-").FullName;
        var settings = new JsonSettingsStore(Path.Combine(blank, "settings"));
        settings.Save("device", new DeviceConfig { Slug = "demo" });
        settings.Set("device-token", token);
        using var first = new Register(cafe.Template, blank);
        using var ui = first.Ui();
        var app = ui.Render<PosApp>();
        app.WaitForAssertion(() => Assert.Equal(PosStage.Offline, first.S.Stage));
        Assert.Equal("أول تشغيل يحتاج إنترنت عشان ينزل المنيو والموظفين", first.S.OfflineReason);

        // The server comes back on the same port the template points at. Tapping retry then moves
        // the first-run register to Login with its 3 staff.
        await using var back = await Cafe.Start(cafe.Port);
        await app.Tap(".center-screen .btn");
        app.WaitForAssertion(() => Assert.Equal(PosStage.Login, first.S.Stage));
        Assert.Equal(3, first.S.Staff.Count);
    }

    [Fact]
    public async Task Login_screen_signs_in_with_the_pin_pad_and_lock_goes_back_to_it()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<LoginScreen>();

        await cut.Tap(".staff-tile", "فهد");
        await cut.Keys(".nkey", "3333");
        await cut.Tap(".pinpad .btn");

        cut.WaitForAssertion(() => Assert.Equal(PosStage.Sell, r.S.Stage));
        Assert.Equal("فهد", r.S.User!.Name);
        r.S.Lock();
        Assert.Equal(PosStage.Login, r.S.Stage);
        Assert.Null(r.S.User);
    }

    [Fact]
    public async Task Offline_sign_in_takes_only_a_current_pin_verified_here()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        Assert.Equal("الرمز غير صحيح", await r.S.Login(3, "0000"));
        Assert.Null(await r.S.Login(3, "3333"));
        r.S.Lock();
        Assert.Null(await r.S.Login(1, "1111"));
        r.S.Lock();
        // Staff 1's PIN is changed on the server, and the register refreshes its staff list before
        // the server stops.
        await cafe.Panel("staff/1/pin", new { pin = "5555" });
        await r.S.RefreshStaff();
        await cafe.DisposeAsync();

        const string firstTime = "أول دخول لك على هذا الجهاز يحتاج إنترنت. بعدها تقدر تدخل بدون نت";
        // Offline, staff 1's old PIN is no longer the current one and staff 2 never signed in on
        // this register, so only staff 3 is let in.
        Assert.Equal(firstTime, await r.S.Login(1, "1111"));
        Assert.Equal(firstTime, await r.S.Login(2, "2222"));
        Assert.Null(await r.S.Login(3, "3333"));
        Assert.False(r.S.Online);
    }
}
