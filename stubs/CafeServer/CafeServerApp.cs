// A stand-in for the cafe's server: the calls the register makes (/t/{slug}/api/pos/...) and a few panel calls (/t/{slug}/panel/...) to drive it.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Evvano.Pos.Api;
using Evvano.Pos.Sales;

namespace Evvano.Pos.CafeServer;

public record PairIn(string? Code, string? Version);
public record LoginIn([property: JsonPropertyName("user_id")] int UserId, string? Pin);
public record MoveIn(string? Reason, [property: JsonPropertyName("table_id")] int? TableId);
public record CamerasIn(List<CameraReport>? Cameras);
public record AnswerIn(long Id, string? Sdp, string? Error);
public record OfferIn(string Key, string? Sdp, DateTime? At = null, int? Device = null);
public record SnapIn(string Key, int? Device = null);
public record ClipIn(string Key, int Seconds = 10, DateTime? At = null, int Pre = 0, bool Recording = false, int? Device = null);
public record PinIn(string? Pin);

/// <summary>Builds the stand-in server. Args: --urls (default http://127.0.0.1:8001), --seed &lt;file&gt; (default seed.json beside the program).</summary>
public static class CafeServerApp
{
    const string StaffMsg = "سجّل دخولك برمزك";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8001");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
            o.SerializerOptions.IncludeFields = true;
        });
        var state = new CafeState(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        // One request at a time: the state is plain lists in memory.
        var gate = new SemaphoreSlim(1, 1);
        var cafe = app.MapGroup("/t/{slug}").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext;
            if (state.Cafe(h.GetRouteValue("slug") as string ?? "") is not { } c) return Err(404, "الكافيه غير موجود");
            h.Items["cafe"] = c;
            await gate.WaitAsync();
            try { return await next(ctx); }
            finally { gate.Release(); }
        });

        var api = cafe.MapGroup("/api/pos").AddEndpointFilter(async (ctx, next) =>
            Of(ctx.HttpContext).Suspended ? Err(403, "اشتراك الكافيه موقوف") : await next(ctx));

        api.MapPost("/pair", (HttpContext h, PairIn body) =>
        {
            var c = Of(h);
            var code = body.Code?.Trim();
            if (string.IsNullOrEmpty(code) || c.Devices.FirstOrDefault(x => x.PairCode == code) is not { } d)
                return Err(400, "رمز الربط غير صحيح");
            d.Token = CafeState.TokenOf(c, d);
            d.Version = body.Version;
            return Results.Ok(new PairResult(d.Token, c.InfoOf(d)));
        });

        // ---------- device token ----------
        var dev = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext;
            var auth = h.Request.Headers.Authorization.ToString();
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
            if (token.Length == 0 || Of(h).Devices.FirstOrDefault(x => x.Token == token) is not { } d)
                return Err(401, "الجهاز غير مربوط. اربطه من جديد برمز الربط");
            h.Items["device"] = d;
            return await next(ctx);
        });

        dev.MapGet("/device", (HttpContext h) => Results.Ok(Of(h).InfoOf(Dev(h))));
        dev.MapGet("/staff", (HttpContext h) => Results.Ok(Of(h).Staff.Select(s => s.ToMember()).ToList()));
        dev.MapGet("/catalog", (HttpContext h) => Results.Ok(Of(h).Catalog()));
        dev.MapGet("/live", (HttpContext h) => Results.Ok(state.Feed(Of(h))));
        dev.MapPost("/sync", (HttpContext h, SyncIn body) => Results.Ok(state.Sync(Of(h), Dev(h), body)));

        dev.MapPost("/login", (HttpContext h, LoginIn body) =>
        {
            var c = Of(h);
            if (c.Staff.FirstOrDefault(s => s.Id == body.UserId) is not { } s) return Err(404, "الموظف غير موجود");
            if (s.Pin != body.Pin) return Err(400, "الرمز غير صحيح");
            var token = NewToken();
            var expires = DateTime.UtcNow.AddHours(12);
            c.Tokens[token] = (s.Id, expires);
            return Results.Ok(new LoginResult(token, expires, s.ToUser()));
        });

        dev.MapPost("/cameras", (HttpContext h, CamerasIn body) =>
        {
            var (c, d) = (Of(h), Dev(h));
            c.Cameras.RemoveAll(x => x.DeviceId == d.Id);
            c.Cameras.AddRange((body.Cameras ?? new()).Select(r => new Camera(d.Id, r, DateTime.UtcNow)));
            return Results.Ok(new OkResult(true));
        });
        dev.MapGet("/cameras/offers", (HttpContext h) => Results.Ok(TakeOffers(Of(h), Dev(h))));
        dev.MapGet("/cameras/work", (HttpContext h) =>
        {
            var (c, d) = (Of(h), Dev(h));
            var snaps = c.SnapAsks.Where(s => s.DeviceId == d.Id && !s.Handed).ToList();
            snaps.ForEach(s => s.Handed = true);
            return Results.Ok(new CameraWork(TakeOffers(c, d), snaps.Select(s => s.Key).Distinct().ToList()));
        });
        dev.MapPost("/cameras/answer", (HttpContext h, AnswerIn body) =>
        {
            if (Of(h).Offers.FirstOrDefault(o => o.Id == body.Id && o.DeviceId == Dev(h).Id) is not { } o)
                return Err(404, "طلب المشاهدة غير موجود");
            (o.Answered, o.Answer, o.Error) = (true, body.Sdp, body.Error);
            return Results.Ok(new OkResult(true));
        });
        dev.MapPost("/cameras/snap/{key}", async (HttpContext h, string key) =>
        {
            using var ms = new MemoryStream();
            await h.Request.Body.CopyToAsync(ms);
            Of(h).Snaps.Add(new Snap(Dev(h).Id, key, (int)ms.Length, h.Request.ContentType, DateTime.UtcNow) { Data = ms.ToArray() });
            return Results.Ok(new OkResult(true));
        });
        dev.MapGet("/cameras/clips", (HttpContext h) =>
        {
            var clips = Of(h).Clips.Where(x => x.DeviceId == Dev(h).Id && !x.Handed).ToList();
            clips.ForEach(x => x.Handed = true);
            return Results.Ok(clips.Select(x => new ClipRequest(x.Id, x.Key, x.Seconds, x.At, x.Pre, x.Recording)).ToList());
        });
        dev.MapPost("/cameras/clips/{id:long}", async (HttpContext h, long id) =>
        {
            if (Of(h).Clips.FirstOrDefault(x => x.Id == id && x.DeviceId == Dev(h).Id) is not { } clip) return Err(404, "طلب المقطع غير موجود");
            if (!h.Request.HasFormContentType) return Err(400, "المقطع لازم يجي كنموذج multipart");
            var form = await h.Request.ReadFormAsync();
            clip.Uploads++;
            clip.Error = form.TryGetValue("error", out var e) ? e.ToString() : null;
            clip.FromRecording = form["recording"] == "true";
            if (form.Files["video"] is { } v) (clip.VideoSize, clip.VideoType, clip.Video) = ((int)v.Length, v.ContentType, await Bytes(v));
            if (form.Files["snap"] is { } s) (clip.SnapSize, clip.SnapType, clip.Snap) = ((int)s.Length, s.ContentType, await Bytes(s));
            return Results.Ok(new OkResult(true));
        });

        // ---------- staff identity too ----------
        var staff = dev.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext;
            var c = Of(h);
            var s = int.TryParse(h.Request.Headers["X-Pos-User"].ToString(), out var uid) ? c.Staff.FirstOrDefault(x => x.Id == uid) : null;
            if (s is null) return Err(401, StaffMsg, "staff");
            if (h.Request.Headers.TryGetValue("X-Pos-Staff", out var tok)
                && !(c.Tokens.TryGetValue(tok.ToString(), out var t) && t.UserId == uid && t.Expires > DateTime.UtcNow))
                return Err(401, StaffMsg, "staff");
            h.Items["staff"] = s;
            return await next(ctx);
        });

        staff.MapPost("/sales", (HttpContext h, SaleIn body) =>
        {
            var (r, err) = state.Sell(Of(h), Dev(h), (Staff)h.Items["staff"]!, body);
            return r is null ? Err(400, err!) : Results.Ok(r);
        });
        staff.MapGet("/sales", (HttpContext h) => Results.Ok(state.TodaySales(Of(h))));
        staff.MapGet("/sales/{id:int}", (HttpContext h, int id) =>
            Of(h).Sales.FirstOrDefault(s => s.Id == id) is { } s ? Results.Ok(s.Receipt) : Err(404, "الفاتورة غير موجودة"));

        staff.MapPost("/orders/{id:int}/{op}", (HttpContext h, int id, string op, MoveIn? body) =>
        {
            if (Of(h).Live.FirstOrDefault(o => o.Id == id) is not { } o) return Err(404, "الطلب غير موجود");
            string[] from = op switch
            {
                "accept" or "reject" => ["new"], "ready" => ["new", "accepted"], "noshow" => ["ready"], "picked" => ["accepted", "ready"], _ => [],
            };
            if (from.Length == 0) return Err(400, "إجراء غير معروف");
            if (!from.Contains(o.Status)) return Err(400, $"الطلب {o.Code} حالته «{CafeState.OrderAr[o.Status]}»، ما ينفع هذا الإجراء");
            if (op == "picked" && !o.Paid) return Err(400, $"الطلب {o.Code} ما دُفع بعد، سلّمه مع الدفع");
            o.Status = op switch { "accept" => "accepted", "reject" => "rejected", _ => op };
            if (op == "reject") o.Reason = body?.Reason;
            return Results.Ok(new MoveResult(true, o.Status, null!));
        });

        staff.MapPost("/bookings/{id:int}/{op}", (HttpContext h, int id, string op, MoveIn? body) =>
        {
            var c = Of(h);
            if (c.Booked.FirstOrDefault(b => b.Id == id) is not { } b) return Err(404, "الحجز غير موجود");
            string[] from = op switch { "approve" or "decline" => ["pending"], "seated" or "noshow" => ["approved"], _ => [] };
            if (from.Length == 0) return Err(400, "إجراء غير معروف");
            if (!from.Contains(b.Status)) return Err(400, $"الحجز {b.Code} حالته «{CafeState.BookingAr[b.Status]}»، ما ينفع هذا الإجراء");
            if (op == "approve")
            {
                if (body?.TableId is not { } table || !state.FreeTables(c, b).Any(t => t.Id == table))
                    return Err(400, "اختر طاولة فاضية تكفي الحجز");
                b.TableId = table;
            }
            b.Status = op switch { "approve" => "approved", "decline" => "declined", _ => op };
            if (op == "decline") b.Reason = body?.Reason;
            return Results.Ok(new MoveResult(true, b.Status, null!));
        });

        staff.MapGet("/loyalty/customer", (HttpContext h, string? phone) =>
            Cart.NormalizePhone(phone) is { } ph ? Results.Ok(state.Customer(Of(h), ph)) : Err(400, "رقم الجوال غير صحيح (05xxxxxxxx)"));
        staff.MapPost("/loyalty/quote", (HttpContext h, LoyaltyQuoteIn body) =>
        {
            if (Cart.NormalizePhone(body.Phone) is not { } ph) return Err(400, "رقم الجوال غير صحيح (05xxxxxxxx)");
            var (q, err) = state.Quote(Of(h), ph, body.Lines, body.RewardId, body.Redeem);
            return q is null ? Err(400, err!) : Results.Ok(q);
        });

        // ---------- panel: drive the register and read back what it sent ----------
        var panel = cafe.MapGroup("/panel");

        panel.MapGet("/state", (HttpContext h) =>
        {
            var c = Of(h);
            return Results.Ok(new
            {
                devices = c.Devices.Select(d => new { d.Id, d.Name, d.Prefix, d.LastInvoice, paired = d.Version is not null, d.Version }),
                staff = c.Staff.Select(s => new
                {
                    s.Id, s.Name, s.RoleKey, s.PinStamp,
                    signedIn = c.Tokens.Values.Count(t => t.UserId == s.Id && t.Expires > DateTime.UtcNow),
                }),
                orders = c.Live.Select(o => new { order = state.ToLive(o), o.Reason, o.SaleId }),
                bookings = c.Booked.Select(b => new { booking = state.ToLive(c, b), b.Reason }),
                sales = c.Sales.Select(s => new { s.Id, s.ClientRef, s.Code, s.DeviceId, s.At, s.Total, s.Method, s.VoidCode, online = s.Payload is null, s.Payload }),
                c.Shifts, c.Voids, c.Cameras, c.Offers, c.SnapAsks,
                snaps = c.Snaps, c.Clips,
                members = c.Loyalty.Members,
            });
        });

        panel.MapPost("/orders", (HttpContext h, OrderIn body) =>
            state.PlaceOrder(Of(h), body) is { } err ? Err(400, err) : Results.Ok(state.ToLive(Of(h).Live[^1])));
        panel.MapPost("/bookings", (HttpContext h, BookingIn body) =>
            state.PlaceBooking(Of(h), body) is { } err ? Err(400, err) : Results.Ok(state.ToLive(Of(h), Of(h).Booked[^1])));

        panel.MapPost("/cameras/offers", (HttpContext h, OfferIn body) =>
        {
            var c = Of(h);
            var o = new Offer { Id = state.NextId(), DeviceId = DeviceFor(c, body.Key, body.Device), Key = body.Key, Sdp = body.Sdp ?? "", At = body.At };
            c.Offers.Add(o);
            return Results.Ok(new { o.Id, o.DeviceId });
        });
        panel.MapPost("/cameras/snaps", (HttpContext h, SnapIn body) =>
        {
            var c = Of(h);
            var d = DeviceFor(c, body.Key, body.Device);
            if (!c.SnapAsks.Any(s => s.Key == body.Key && s.DeviceId == d && !s.Handed)) c.SnapAsks.Add(new SnapAsk { DeviceId = d, Key = body.Key });
            return Results.Ok(new { deviceId = d });
        });
        panel.MapPost("/cameras/clips", (HttpContext h, ClipIn body) =>
        {
            var c = Of(h);
            var x = new Clip
            {
                Id = state.NextId(), DeviceId = DeviceFor(c, body.Key, body.Device), Key = body.Key, Seconds = body.Seconds,
                At = body.At, Pre = body.Pre, Recording = body.Recording,
            };
            c.Clips.Add(x);
            return Results.Ok(new { x.Id, x.DeviceId });
        });

        panel.MapPost("/staff/{id:int}/signout", (HttpContext h, int id) =>
        {
            var c = Of(h);
            if (c.Staff.All(s => s.Id != id)) return Err(404, "الموظف غير موجود");
            foreach (var t in c.Tokens.Where(t => t.Value.UserId == id).Select(t => t.Key).ToList()) c.Tokens.Remove(t);
            return Results.Ok(new OkResult(true));
        });
        panel.MapPost("/staff/{id:int}/pin", (HttpContext h, int id, PinIn body) =>
        {
            if (Of(h).Staff.FirstOrDefault(s => s.Id == id) is not { } s) return Err(404, "الموظف غير موجود");
            if (body.Pin is not { Length: >= 4 and <= 6 } pin || !pin.All(char.IsAsciiDigit)) return Err(400, "الرمز من 4 إلى 6 أرقام");
            s.Pin = pin;
            s.PinChanges++;
            return Results.Ok(new { s.PinStamp });
        });
        panel.MapPost("/devices/{id:int}/revoke", (HttpContext h, int id) =>
        {
            if (Of(h).Devices.FirstOrDefault(d => d.Id == id) is not { } d) return Err(404, "الجهاز غير موجود");
            d.Token = null;
            return Results.Ok(new OkResult(true));
        });

        return app;
    }

    static Cafe Of(HttpContext h) => (Cafe)h.Items["cafe"]!;
    static Device Dev(HttpContext h) => (Device)h.Items["device"]!;

    static IResult Err(int status, string error, string? code = null) => Results.Json(code is null
        ? new Dictionary<string, string> { ["error"] = error }
        : new Dictionary<string, string> { ["error"] = error, ["code"] = code }, statusCode: status);

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    static async Task<byte[]> Bytes(IFormFile f)
    {
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>The device that last reported this camera, unless the panel names one.</summary>
    static int DeviceFor(Cafe c, string key, int? device) =>
        device ?? c.Cameras.LastOrDefault(x => x.Report.Key == key)?.DeviceId ?? c.Devices[0].Id;

    static List<CameraOffer> TakeOffers(Cafe c, Device d)
    {
        var offers = c.Offers.Where(o => o.DeviceId == d.Id && !o.Handed).ToList();
        offers.ForEach(o => o.Handed = true);
        return offers.Select(o => new CameraOffer(o.Id, o.Key, o.Sdp, o.At)).ToList();
    }
}
