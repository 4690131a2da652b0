/*
 * Wraps the point-of-sale server's HTTP API for one cafe. Static helpers turn a typed slug or URL
 * into a per-cafe base URL. Each endpoint method supplies a verb, a relative path and a body, then
 * hands off to Send. Send attaches whichever of the device token, staff token and user id are set
 * on the instance, always adds the app version, and serializes JSON. It turns each failure it
 * handles into a PosApiException whose Kind tells the caller to retry, re-pair or re-enter a PIN.
 * Pair alone skips the credential headers, so later calls carry only the credentials stored on the
 * instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Evvano.Pos.Api;

/// <summary>App-level error with a code the UI can act on (token revoked → re-pair).</summary>
public class PosApiException(string message, PosApiErrorKind kind, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Lets callers branch on the failure category without parsing the message text.
    /// </summary>
    public PosApiErrorKind Kind { get; } = kind;
}

public enum PosApiErrorKind
{
    Rejected,      // validation / business ("كاش فقط", slot taken...)
    DeviceUnpaired,// 401 device token — wrong/revoked device → re-pair
    StaffSignedOut,// 401 staff token expired/logged out → enter PIN again (device stays paired)
    Offline,       // no network
    Server,        // 5xx
}

public partial class PosApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for both request
    /// bodies and responses; names already written like user_id pass through unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Client version sent with every call.</summary>
    public string AppVersion { get; set; } = "0.0.0";

    /// <summary>Server URL template; {slug} is replaced by the cafe slug.</summary>
    public const string DefaultServerTemplate = "https://{slug}.cafe-pos.example";

    public PosApi(HttpClient http) => _http = http;

    // In-memory credentials.
    public string? DeviceToken { get; set; }
    public string? StaffToken { get; set; }
    public int? UserId { get; set; }

    /// <summary>Build a per-cafe base URL from a slug-template (e.g.
    /// "http://127.0.0.1:8001/t/{slug}").</summary>
    public static string BaseUrl(string template, string slug) =>
        template.Replace("{slug}", slug).TrimEnd('/') + "/";

    /// <summary>Turn whatever staff typed or scanned into a cafe slug: accepts a bare slug
    /// ("su"), a subdomain hostname or a full URL
    /// and returns just the slug — no guessing the staff's domain convention.</summary>
    public static string? ParseSlug(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var s = input.Trim().ToLowerInvariant();
        // Strips any scheme so the rest parses as host, optional port and optional path.
        if (s.Contains("://")) s = s[(s.IndexOf("://", StringComparison.Ordinal) + 3)..];
        s = s.Split('/', '?', '#')[0];          // drop path
        s = s.Split(':')[0];                    // drop port
        var dot = s.IndexOf('.');               // subdomain form → first label
        if (dot > 0) s = s[..dot];
        // Accepts only 2 to 40 characters of lowercase a-z, digits or hyphens, so anything else,
        // including underscores or non-Latin letters, returns null.
        return s.Length is >= 2 and <= 40 && s.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            ? s : null;
    }

    // --- Endpoints ---
    public Task<PairResult> Pair(string code) =>
        Send<PairResult>(HttpMethod.Post, "api/pos/pair", new { code, version = AppVersion }, auth: false);

    public Task<DeviceInfo> Device() => Send<DeviceInfo>(HttpMethod.Get, "api/pos/device");

    public Task<List<StaffMember>> Staff() => Send<List<StaffMember>>(HttpMethod.Get, "api/pos/staff");

    /// <summary>
    /// The anonymous property user_id is written as-is; a property named userId would be sent under
    /// that camelCase name instead.
    /// </summary>
    public Task<LoginResult> Login(int userId, string pin) =>
        Send<LoginResult>(HttpMethod.Post, "api/pos/login", new { user_id = userId, pin });

    public Task<Catalog> Catalog() => Send<Catalog>(HttpMethod.Get, "api/pos/catalog");

    public Task<Receipt> Sell(SaleIn sale) => Send<Receipt>(HttpMethod.Post, "api/pos/sales", sale);

    public Task<Receipt?> Sale(int id) => Send<Receipt>(HttpMethod.Get, $"api/pos/sales/{id}");

    public Task<SyncResult?> Sync(SyncIn batch) => Send<SyncResult>(HttpMethod.Post, "api/pos/sync", batch);

    public Task<LiveFeed?> Live() => Send<LiveFeed>(HttpMethod.Get, "api/pos/live");

    /// <summary>
    /// op becomes the final path segment. reason is always sent, as null when omitted, because the
    /// Web defaults do not drop nulls.
    /// </summary>
    public Task<MoveResult?> MoveOrder(int id, string op, string? reason = null) =>
        Send<MoveResult>(HttpMethod.Post, $"api/pos/orders/{id}/{op}", new { reason });

    /// <summary>
    /// table_id is likewise sent as null when not given.
    /// </summary>
    public Task<MoveResult?> MoveBooking(int id, string op, string? reason = null, int? tableId = null) =>
        Send<MoveResult>(HttpMethod.Post, $"api/pos/bookings/{id}/{op}", new { reason, table_id = tableId });

    public Task<OkResult?> ReportCameras(IEnumerable<CameraReport> cameras) =>
        Send<OkResult>(HttpMethod.Post, "api/pos/cameras", new { cameras });

    public Task<List<CameraOffer>?> CameraOffers() =>
        Send<List<CameraOffer>>(HttpMethod.Get, "api/pos/cameras/offers");

    public Task<CameraWork?> CameraWork() =>
        Send<CameraWork>(HttpMethod.Get, "api/pos/cameras/work");

    /// <summary>
    /// The key is escaped into a single path segment, and the frame goes as raw bytes with the
    /// caller's content type instead of JSON; auth is passed explicitly only so that content can
    /// follow it.
    /// </summary>
    public Task<OkResult?> UploadSnap(string key, byte[] frame, string type) =>
        Send<OkResult>(HttpMethod.Post, "api/pos/cameras/snap/" + Uri.EscapeDataString(key), null, true,
            new ByteArrayContent(frame) { Headers = { ContentType = new MediaTypeHeaderValue(type) } });

    public Task<OkResult?> CameraAnswer(long id, string? sdp, string? error) =>
        Send<OkResult>(HttpMethod.Post, "api/pos/cameras/answer", new { id, sdp, error });

    public Task<List<ClipRequest>?> CameraClips() =>
        Send<List<ClipRequest>>(HttpMethod.Get, "api/pos/cameras/clips");

    /// <summary>Upload the captured clip (mp4) + a poster snap; recording=true sends
    /// a heartbeat "recording" so the staff sees progress.</summary>
    public Task<OkResult?> UploadClip(long id, byte[]? video, byte[]? snap, string? error,
        bool recording = false)
    {
        // Each file part is added only when it has data, so a call with nothing set posts an empty
        // form.
        var form = new MultipartFormDataContent();
        if (video is { Length: > 0 })
            form.Add(new ByteArrayContent(video)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("video/mp4") },
            }, "video", "clip.mp4");
        if (snap is { Length: > 0 })
            form.Add(new ByteArrayContent(snap)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("image/jpeg") },
            }, "snap", "snap.jpg");
        // An empty error string still adds the error part; only null omits it.
        if (error is not null) form.Add(new StringContent(error), "error");
        if (recording) form.Add(new StringContent("true"), "recording");
        return Send<OkResult>(HttpMethod.Post, $"api/pos/cameras/clips/{id}", null, true, form);
    }

    public Task<List<SaleSummary>?> TodaySales() =>
        Send<List<SaleSummary>>(HttpMethod.Get, "api/pos/sales");

    /// <summary>Core transport with unified error mapping.</summary>
    private async Task<T?> Send<T>(HttpMethod method, string path, object? body = null,
        bool auth = true, HttpContent? content = null)
    {
        // The request is disposed in finally, which also disposes its content, including the form
        // built by UploadClip.
        var req = new HttpRequestMessage(method, path);
        try
        {
            // Prebuilt content takes priority; body is serialized only when no content is given,
            // and with neither the request has no body.
            if (content is not null) req.Content = content;
            else if (body is not null) req.Content = JsonContent.Create(body, options: Json);
            // With auth false, as in Pair, none of the three credential headers is added; with
            // auth true, each one is sent independently when its value is set.
            if (auth && DeviceToken is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DeviceToken);
            if (auth && StaffToken is not null)
                req.Headers.Add("X-Pos-Staff", StaffToken);
            if (auth && UserId is not null)
                req.Headers.Add("X-Pos-User", UserId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            req.Headers.Add("X-Pos-Version", AppVersion); // every call

            HttpResponseMessage res;
            // Connection failures and cancellations, which include HttpClient timeouts, become
            // Offline; other exceptions propagate unchanged.
            try { res = await _http.SendAsync(req); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                throw new PosApiException("ما فيه اتصال بالسيرفر. تأكد من الإنترنت وحاول مرة ثانية",
                    PosApiErrorKind.Offline, e);
            }

            using (res)
            {
                // A 2xx body that deserializes to null, such as the JSON literal null, is treated
                // as a server fault.
                if (res.IsSuccessStatusCode)
                    return await res.Content.ReadFromJsonAsync<T>(Json)
                        ?? throw new PosApiException("رد فاضي من السيرفر", PosApiErrorKind.Server);

                // The error body is read first so the server's message can replace the default
                // text.
                var (msg, code) = await ReadError(res);
                // A 401 with code "staff" means only the staff session ended, and any other 401
                // means the device must re-pair. 400, 404 and 429 are Rejected and show the
                // server's message. 403 always uses a fixed message and ignores the server's.
                // Every other status, e.g. 409 or 503, becomes Server with the number in the text.
                throw res.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => code == "staff"
                        ? new PosApiException(msg ?? "سجّل دخولك برمزك", PosApiErrorKind.StaffSignedOut)
                        : new PosApiException(msg ?? "الجهاز غير مربوط", PosApiErrorKind.DeviceUnpaired),
                    HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.TooManyRequests
                        => new PosApiException(msg ?? "الطلب مرفوض", PosApiErrorKind.Rejected),
                    HttpStatusCode.Forbidden => new PosApiException(
                        "اشتراك الكافيه موقوف. تواصل مع الدعم الفني", PosApiErrorKind.Rejected),
                    _ => new PosApiException($"خطأ في السيرفر ({(int)res.StatusCode})، حاول بعد شوي",
                        PosApiErrorKind.Server),
                };
            }
        }
        finally { req.Dispose(); }
    }

    /// <summary>
    /// Reads the error and code fields from an error body. Each value counts only when the root is
    /// an object and the property is a string, so {"code": 5} yields a null code. A non-JSON body
    /// yields (null, null), and Send then falls back to its defaults.
    /// </summary>
    private static async Task<(string? Message, string? Code)> ReadError(HttpResponseMessage res)
    {
        try
        {
            var doc = await res.Content.ReadFromJsonAsync<JsonElement>(Json);
            string? Prop(string name) => doc.ValueKind == JsonValueKind.Object
                && doc.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            return (Prop("error"), Prop("code"));
        }
        catch { return (null, null); }
    }
}
