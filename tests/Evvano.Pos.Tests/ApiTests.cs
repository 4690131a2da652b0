using System.Net;
using System.Net.Sockets;
using System.Text;
using Evvano.Pos.Sales;
using static Evvano.Pos.Api.PosApiErrorKind;

namespace Evvano.Pos.Tests;

public class ApiTests
{
    /// <summary>
    /// Assert.ThrowsAsync requires exactly PosApiException, not a derived type, and fails the test
    /// if the call succeeds.
    /// </summary>
    static async Task<(PosApiErrorKind, string)> Fails(Func<Task> call)
    {
        var e = await Assert.ThrowsAsync<PosApiException>(call);
        return (e.Kind, e.Message);
    }

    static HttpClient To(string url) => new() { BaseAddress = new Uri(url) };

    [Fact]
    public async Task PosApi_calls_every_endpoint_of_the_cafe_and_maps_its_refusals()
    {
        await using var cafe = await Cafe.Start();
        using var http = To(PosApi.BaseUrl(cafe.Template, PosApi.ParseSlug("https://demo.cafe.example/pos")!));
        var api = new PosApi(http) { AppVersion = "2.4.0" };

        // A wrong pairing code is refused as Rejected and carries the server's own text.
        Assert.Equal((Rejected, "رمز الربط غير صحيح"), await Fails(() => api.Pair("000000")));
        var pair = await api.Pair("123456");
        // Pairing stores the client's AppVersion on the cafe's device record, so the server can
        // see which version paired.
        Assert.Equal(("A1", "2.4.0"), (pair.Device.Prefix, cafe.Demo.Devices[0].Version));
        api.DeviceToken = pair.Token;
        Assert.Equal(120, (await api.Device()).LastInvoice);
        Assert.Equal(["عبدالله", "نورة", "فهد"], (await api.Staff()).Select(s => s.Name));
        Assert.False((await api.Catalog()).Categories.SelectMany(c => c.Products).Single(p => p.Id == 7).Available);

        // TodaySales needs a staff session, so it fails before Login and succeeds after it.
        Assert.Equal(StaffSignedOut, (await Fails(() => api.TodaySales())).Item1);
        var login = await api.Login(2, "2222");
        (api.StaffToken, api.UserId) = (login.Token, login.User.Id);

        // لاتيه كبير + شوت: (16 + 5 + 4) × 2 = 50، من 100 نقدًا
        var sale = await api.Sell(new SaleIn(Cart.NewRef(), [new(2, 2, [3, 4])], "cash", 100, "سلمان", "0501234567", null));
        // The invoice code is the device prefix plus the next number after the seed's 120, padded
        // to six digits (A1-000121); change is 100 paid − 50 total.
        Assert.Equal(("A1-000121", 50m, 50m), (sale.Code, sale.Total, sale.Change));
        Assert.Equal(sale.Code, (await api.Sale(sale.Id))!.Code);
        Assert.Equal(sale.Id, (await api.TodaySales())!.Single().Id);
        var synced = (await api.Sync(new SyncIn([], [new SyncShift(Cart.NewRef(), 2, "نورة", DateTime.UtcNow, 100,
            null, null, null, null, null, 50, 0, 1, null)])))!;
        // Only a shift was synced, with no sales, so the last invoice stays at 121.
        Assert.Equal(121, synced.LastInvoice);
        Assert.NotNull(synced.Shifts.Single().Id);

        var live = (await api.Live())!;
        var unpaid = live.Orders.Single(o => !o.Paid);
        Assert.Equal("accepted", (await api.MoveOrder(unpaid.Id, "accept"))!.Status);
        var booking = live.Bookings[0];
        // Approving a booking takes the table to seat it at; the first of the booking's own tables
        // is used.
        Assert.Equal("approved", (await api.MoveBooking(booking.Id, "approve", tableId: booking.Tables[0].Id))!.Status);

        // a point per riyal of the sale: 250 + 50; reward 2 is worth 10 for 80 points
        Assert.Equal(300, (await api.LoyaltyCustomer("0501234567"))!.Points);
        var quote = (await api.LoyaltyQuote(new LoyaltyQuoteIn("0501234567", [new SyncLine(8, 1, [], 22)], 2, false)))!;
        Assert.Equal((10m, 80), (quote.Discount, quote.Points));

        Assert.True((await api.ReportCameras([new CameraReport("door", "الباب", true)]))!.Ok);
        // cafe.Panel plays the cafe's web panel, queuing an offer and then snapshot and clip
        // requests for the device to collect and answer.
        var offer = await cafe.Panel("cameras/offers", new { key = "door", sdp = "v=0" });
        Assert.Equal("door", (await api.CameraOffers())!.Single().Key);
        await cafe.Panel("cameras/snaps", new { key = "door" });
        Assert.Equal(["door"], (await api.CameraWork())!.Snaps);
        await api.CameraAnswer(offer.GetProperty("id").GetInt64(), "v=0 answer", null);
        await api.UploadSnap("door", [1, 2, 3], "image/jpeg");
        await cafe.Panel("cameras/clips", new { key = "door", seconds = 5 });
        await api.UploadClip((await api.CameraClips())!.Single().Id, [1, 2, 3, 4], [5], null);
        // The server records the exact byte counts sent: 3 for the snapshot, 4 for the clip video.
        Assert.Equal((true, 3, 4), (cafe.Demo.Offers[0].Answered, cafe.Demo.Snaps[0].Size, cafe.Demo.Clips[0].VideoSize));

        // Signing the staff member out from the panel makes the server reply 401 with code staff
        // and no error text, so the client supplies its own message.
        await cafe.Panel("staff/2/signout");
        Assert.Equal((StaffSignedOut, "سجّل دخولك برمزك"), await Fails(() => api.TodaySales()));
        api.DeviceToken = "stale";
        Assert.Equal((DeviceUnpaired, "الجهاز غير مربوط. اربطه من جديد برمز الربط"), await Fails(() => api.Device()));

        using var closed = To(PosApi.BaseUrl(cafe.Template, "closed"));
        Assert.Equal((Rejected, "اشتراك الكافيه موقوف. تواصل مع الدعم الفني"), await Fails(() => new PosApi(closed).Pair("111222")));

        // Binding port 0 gets a free port, and stopping the listener leaves nothing there, so the
        // connection is refused and maps to Offline.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var nowhere = To($"http://127.0.0.1:{port}/t/demo/");
        Assert.Equal(PosApiErrorKind.Offline, (await Fails(() => new PosApi(nowhere).Device())).Item1);
    }

    [Fact]
    public void ParseSlug_takes_a_bare_slug_a_hostname_or_a_url_and_refuses_the_rest()
    {
        // Accepted inputs are trimmed and lowercased, and only the first label of the host is
        // kept, with scheme, port, path and query dropped; blank input, an empty host, a
        // one-letter name and non-Latin text give null.
        Assert.Equal("demo", PosApi.ParseSlug("demo"));
        Assert.Equal("demo", PosApi.ParseSlug(" Demo.Cafe.Example "));
        Assert.Equal("my-cafe", PosApi.ParseSlug("https://my-cafe.shop.example:8443/pos?x=1"));
        Assert.Equal("demo", PosApi.ParseSlug("demo:5080/pos"));
        Assert.Null(PosApi.ParseSlug(" "));
        Assert.Null(PosApi.ParseSlug("http://"));
        Assert.Null(PosApi.ParseSlug("a"));
        Assert.Null(PosApi.ParseSlug("كافيه"));
        Assert.Equal("http://h:1/t/demo/", PosApi.BaseUrl("http://h:1/t/{slug}/", "demo"));
    }

    /// <summary>
    /// Returns whatever the delegate builds, with no network; if the delegate throws, the exception
    /// comes out of the send as a transport failure would.
    /// </summary>
    sealed class Net(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer());
    }

    /// <summary>
    /// Sends Device through the fake handler and returns the mapped kind and message.
    /// </summary>
    static async Task<(PosApiErrorKind, string)> Answer(Func<HttpResponseMessage> answer)
    {
        using var http = new HttpClient(new Net(answer)) { BaseAddress = new Uri("http://pos.test/") };
        return await Fails(() => new PosApi(http).Device());
    }

    static HttpResponseMessage Reply(int status, string body) =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Http_errors_map_to_a_kind_with_the_servers_message_or_the_clients_own()
    {
        // For 400 and 404 the JSON error text is passed through as a Rejected message.
        Assert.Equal((Rejected, "كاش فقط"), await Answer(() => Reply(400, """{"error":"كاش فقط"}""")));
        Assert.Equal((Rejected, "الفاتورة غير موجودة"), await Answer(() => Reply(404, """{"error":"الفاتورة غير موجودة"}""")));
        // A body that is not JSON has no error field, so a generic refusal text is used.
        Assert.Equal((Rejected, "الطلب مرفوض"), await Answer(() => Reply(429, "<html>slow down</html>")));
        // A 401 without code staff means the device token failed, so the device must pair again.
        Assert.Equal((DeviceUnpaired, "الجهاز غير مربوط"), await Answer(() => new(HttpStatusCode.Unauthorized)));
        Assert.Equal((StaffSignedOut, "انتهت الجلسة"), await Answer(() => Reply(401, """{"error":"انتهت الجلسة","code":"staff"}""")));
        Assert.Equal((StaffSignedOut, "سجّل دخولك برمزك"), await Answer(() => Reply(401, """{"code":"staff"}""")));
        // The server's "suspended" word is replaced by the client's own Arabic message.
        Assert.Equal((Rejected, "اشتراك الكافيه موقوف. تواصل مع الدعم الفني"), await Answer(() => Reply(403, """{"error":"suspended"}""")));
        // For 5xx the server's text is ignored and the status code is put in the client's message.
        Assert.Equal((Server, "خطأ في السيرفر (500)، حاول بعد شوي"), await Answer(() => Reply(500, """{"error":"boom"}""")));
        // A 200 whose body is JSON null is treated as a server fault, not as success.
        Assert.Equal((Server, "رد فاضي من السيرفر"), await Answer(() => Reply(200, "null")));
        const string offline = "ما فيه اتصال بالسيرفر. تأكد من الإنترنت وحاول مرة ثانية";
        // A refused connection and a timeout (TaskCanceledException) both map to Offline with the
        // same message.
        Assert.Equal((PosApiErrorKind.Offline, offline), await Answer(() => throw new HttpRequestException("refused")));
        Assert.Equal((PosApiErrorKind.Offline, offline), await Answer(() => throw new TaskCanceledException("timeout")));
    }
}
