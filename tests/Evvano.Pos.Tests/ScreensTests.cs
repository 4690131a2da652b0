/*
 * Renders the kitchen screen, the customer display and the settings panel against a live cafe
 * server, then checks both the markup and the session state they drive. The kitchen test mixes a
 * counter sale with a server-side pre-order. The customer display test follows one cart from its
 * discount to the change. The settings tests walk through unpair, printer, kitchen, menu refresh
 * and sync, first online and then with the server gone.
 */
using Bunit;
using Evvano.Pos.Printing;
using Evvano.Pos.Ui.Components;
using ReceiptPrinter;
using static Evvano.Pos.Tests.OrdersTests;

namespace Evvano.Pos.Tests;

public class ScreensTests
{
    [Fact]
    public async Task Kitchen_screen_shows_counter_sales_and_accepted_pre_orders_bumps_them_and_recalls()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        // Kitchen mode is enabled before the sale so that the counter sale becomes a ticket.
        r.S.SaveKitchen(new KitchenSettings { Enabled = true });
        using var ui = r.Ui();
        var cut = ui.Render<KitchenScreen>();

        r.Add("تشيز كيك", 2);
        await r.S.Checkout("card", null);
        // Waits for the live pre-order feed to load, so the status change and KickLive below act
        // on an existing feed.
        await Wait.Until(() => r.S.Live is not null);
        cafe.Demo.Live.First(o => o.Code == "P-101").Status = "accepted"; // accepted at another register
        r.S.KickLive();
        // The counter sale A1-000121 shows as ticket 121, ahead of pre-order P-101 shown as 101,
        // and each code is followed by its kind label. The longer timeout covers a full live-feed
        // round.
        cut.WaitForAssertion(() => Assert.Equal(["121 كاشير", "101 مسبق"],
            cut.FindAll(".ticket").Select(t => t.QuerySelector(".ticket-code")!.TextContent + " " + t.QuerySelector(".ticket-kind")!.TextContent)),
            TimeSpan.FromSeconds(15));
        Assert.Contains("2× تشيز كيك", cut.Find(".ticket ul").TextContent);

        // Bumping the pre-order ticket marks that order ready on the server, which the next line
        // polls for.
        await Tap(cut, () => cut.FindAll(".ticket").FirstOrDefault(t => t.TextContent.Contains("مسبق")));
        await Wait.Until(() => cafe.Demo.Live.First(o => o.Code == "P-101").Status == "ready");
        // Bumping the counter ticket removes it from the register's local list of open kitchen
        // tickets.
        await Tap(cut, () => cut.FindAll(".ticket").FirstOrDefault(t => t.TextContent.Contains("كاشير")));
        Assert.Empty(r.S.KitchenOpen());

        // The recall button labelled with 121 puts the counter sale back as the only open ticket,
        // both on screen and in the session.
        await Tap(cut, () => cut.FindAll(".kds-recall").FirstOrDefault(b => b.TextContent == "↺ 121"));
        cut.WaitForAssertion(() => Assert.Equal("121", cut.Find(".ticket .ticket-code").TextContent));
        Assert.Equal("A1-000121", r.S.KitchenOpen().Single().Code);
    }

    [Fact]
    public async Task Customer_screen_shows_the_cart_with_its_discount_and_total_then_thanks_with_the_change()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Selling(cafe);
        using var ui = r.Ui();
        var cut = ui.Render<CustomerDisplay>();

        r.Add("لاتيه", 2);
        r.Add("قهوة سعودية");
        // A 25% discount on the first line (2 lattes, 32) takes off 8, so the total is 32 - 8 + 10
        // for the coffee = 34. A null result means the discount was accepted.
        Assert.Null(r.S.Cart.SetLineDiscount(r.S.Cart.Lines[0], 25, null));
        cut.WaitForAssertion(() =>
        {
            Assert.Equal("34.00 ر.س", cut.Find(".cdisp-total").TextContent);
            Assert.Equal("8.00 ر.س", cut.Find(".cdisp-disc.big b").TextContent);
            // The item count is 3: two lattes plus one coffee.
            Assert.Equal("3 صنف", cut.Find(".cdisp-sum .tiny").TextContent);
        });

        // Paying 50 in cash on the 34 total leaves 16 in change, which the thanks screen shows
        // along with the new sale code.
        await r.S.Checkout("cash", 50);
        cut.WaitForAssertion(() =>
        {
            Assert.NotNull(cut.Find(".cdisp-thanks"));
            Assert.Equal("34.00 ر.س", cut.Find(".cdisp-total").TextContent);
            Assert.Equal("16.00 ر.س", cut.Find(".cdisp-change b").TextContent);
            Assert.Equal("فاتورة A1-000121", cut.Find(".cdisp-center .muted").TextContent);
        });
    }

    /// <summary>
    /// Sections are picked by position, so the indices used in these tests (0 printer, 1 kitchen, 2
    /// sync, 3 menu, 5 unpair) depend on the panel's markup order. The button is matched on its
    /// trimmed text.
    /// </summary>
    static Task Button<T>(IRenderedComponent<T> cut, int section, string label) where T : Microsoft.AspNetCore.Components.IComponent =>
        Tap(cut, () => cut.FindAll(".settings section")[section].QuerySelectorAll("button").FirstOrDefault(b => b.TextContent.Trim() == label));

    [Fact]
    public async Task Settings_unpair_a_clean_register_save_printer_and_kitchen_for_use_refresh_the_menu_and_sync()
    {
        await using var cafe = await Cafe.Start();
        using var r = await Register.Paired(cafe);
        using var printer = new StubPrinter(0, Path.Combine(r.Dir, "printed"));
        using var ui = r.Ui();
        var cut = ui.Render<SettingsPanel>();

        // Unpairing takes two taps: the first turns the button into a confirm prompt with a new
        // label, which the second tap presses.
        await Button(cut, 5, "فصل الجهاز");
        await Button(cut, 5, "متأكد؟ فصل الجهاز");
        Assert.Equal(PosStage.Pair, r.S.Stage);
        // Unpairing clears the slug saved in the device settings file, which is read back here
        // through a fresh store.
        Assert.Null(new JsonSettingsStore(Path.Combine(r.Dir, "settings")).Load<DeviceConfig>("device").Slug);
        // Pairing and signing in again bring the register back to selling for the rest of the
        // test.
        Assert.Null(await r.S.Pair("demo", "123456"));
        Assert.Null(await r.S.Login(1, "1111"));
        r.S.OpenShift(0);

        await Button(cut, 0, "طابعة شبكة");
        // The host and port changes run inside InvokeAsync so they happen on the renderer's
        // thread.
        await cut.InvokeAsync(() => cut.Find("input[placeholder='192.168.1.50']").Change("127.0.0.1"));
        await cut.InvokeAsync(() => cut.Find("input[type=number]").Change(printer.Port.ToString()));
        await Button(cut, 0, "حفظ");
        await Button(cut, 0, "صفحة تجربة");
        var test = await printer.NextJob();
        // The test page sent to the stub must have the same size as an 80 mm test page rendered
        // locally with the cafe and register names.
        using (var page = ReceiptRenderer.TestPage(PaperWidth.Mm80, "كافيه الديرة", "الكاشير 1"))
            Assert.Equal((page.Width, page.Height), (test.Width, test.Height));

        // The first input in the kitchen section is its enable switch, and it is set to true
        // before saving.
        await cut.InvokeAsync(() => cut.FindAll(".settings section")[1].QuerySelector("input")!.Change(true));
        await Button(cut, 1, "حفظ");
        var saved = new JsonSettingsStore(Path.Combine(r.Dir, "settings"));
        Assert.True(saved.Load<KitchenSettings>("kitchen").Enabled);
        // Both saves reach the settings files, and a separate store reads them back.
        Assert.Equal(printer.Port, saved.Load<PrinterSettings>("printer").Port);
        r.Add("قهوة سعودية");
        await r.S.Checkout("card", null);
        // With kitchen mode saved, the card sale becomes the one open kitchen ticket. The saved
        // printer receives a cut receipt with the drawer left shut.
        Assert.Equal("A1-000121", r.S.KitchenOpen().Single().Code);
        Assert.True(await printer.NextJob() is { Cut: true, Drawer: false });

        // The price changes on the server only, so seeing 12 on the register proves the refresh
        // downloaded the menu again.
        cafe.Demo.Categories[0].Products[0].Price = 12;
        await Button(cut, 3, "تحديث المنيو والموظفين");
        Assert.Equal(12, r.S.Catalog!.Categories[0].Products[0].Price);
        Assert.Equal("تم تحديث المنيو والموظفين", r.S.Notice!.Text);

        // The test waits for the background upload first, so the sync button finds nothing pending
        // and reports that everything is up.
        await Wait.Until(() => r.S.PendingCount == 0);
        await Button(cut, 2, "مزامنة الآن");
        Assert.Equal("كل المبيعات مرفوعة للسيرفر", r.S.Notice!.Text);
        Assert.Contains(cafe.Demo.Sales, s => s.Code == "A1-000121");
    }

    [Fact]
    public async Task Offline_the_sync_button_says_sales_are_kept_and_unpairing_is_refused_while_they_are_unsent()
    {
        Register r;
        // The server stops as soon as the register is selling, so the sale made next cannot be
        // uploaded.
        await using (var cafe = await Cafe.Start()) r = await Register.Selling(cafe);
        // The register outlives the cafe's using block, so this declaration is what disposes it.
        using var _ = r;
        using var ui = r.Ui();
        var cut = ui.Render<SettingsPanel>();
        r.Add("قهوة سعودية");
        await r.S.Checkout("card", null);
        // Waits for the session to notice that the server is gone before pressing sync.
        await Wait.Until(() => !r.S.Online);

        await Button(cut, 2, "مزامنة الآن");
        Assert.Equal("ما فيه اتصال. المبيعات محفوظة في الجهاز وترتفع أول ما يرجع النت", r.S.Notice!.Text);
        // Unpairing is refused while one sale is still pending. The stage stays Sell and the saved
        // slug is kept.
        await Button(cut, 5, "فصل الجهاز");
        await Button(cut, 5, "متأكد؟ فصل الجهاز");
        Assert.Equal(("فيه مبيعات ما ارتفعت للسيرفر. وصّل الجهاز بالإنترنت وانتظر المزامنة قبل الفصل", NoticeKind.Error),
            (r.S.Notice!.Text, r.S.Notice.Kind));
        Assert.Equal((PosStage.Sell, 1), (r.S.Stage, r.S.PendingCount));
        Assert.Equal("demo", new JsonSettingsStore(Path.Combine(r.Dir, "settings")).Load<DeviceConfig>("device").Slug);
    }
}
