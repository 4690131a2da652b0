/*
 * Wraps the HTTP API of a local go2rtc through an HttpClient whose BaseAddress the caller sets, so
 * every path here is relative. Every method except Alive and Reachable goes through Send. Send
 * turns transport errors, HttpClient timeouts and non-success statuses into CameraException
 * carrying go2rtc's own reply text. On success Send hands back the response undisposed, and each
 * caller reads it and disposes it. Bytes maps an empty body to null. Reachable is a static TCP
 * probe that never touches go2rtc.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;

namespace Evvano.Pos.Cameras;

/// <summary>الـ HTTP API لـ go2rtc المحلي (BaseAddress من المستدعي). الأخطاء CameraException بنص go2rtc.</summary>
public class Go2RtcClient(HttpClient http)
{
    /// <summary>
    /// Alive does not use Send, so a failed connection and a non-success status both come back as
    /// false instead of throwing.
    /// </summary>
    public async Task<bool> Alive()
    {
        try
        {
            using var res = await http.GetAsync("api");
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>الكاميرات اللي لقاها go2rtc على الشبكة (ONVIF).</summary>
    public async Task<List<DiscoveredCamera>> Discover()
    {
        // Discover passes the default token, so the caller cannot cancel it.
        using var res = await Send(HttpMethod.Get, "api/onvif", null, default);
        OnvifResult? found;
        // Malformed JSON becomes a CameraException; a null body or missing Sources gives an empty
        // list.
        try { found = await res.Content.ReadFromJsonAsync<OnvifResult>(); }
        catch (System.Text.Json.JsonException) { throw new CameraException("رد go2rtc غير مفهوم"); }
        return (found?.Sources ?? []).Select(s => new DiscoveredCamera(s.Name ?? s.Url ?? "",
            Uri.TryCreate(s.Url, UriKind.Absolute, out var u) ? u.Host : "", s.Url ?? "")).ToList();
    }

    /// <summary>صورة JPEG من البث الحالي؛ null لو رجع فاضي.</summary>
    public Task<byte[]?> Snapshot(string key, CancellationToken ct) => Bytes($"api/frame.jpeg?src={Esc(key)}", ct);

    /// <summary>إطار مفتاحي واحد بصيغة mp4.</summary>
    public Task<byte[]?> Frame(string key, CancellationToken ct) => Bytes($"api/frame.mp4?src={Esc(key)}", ct);

    /// <summary>مقطع mp4 من البث بطول seconds.</summary>
    public Task<byte[]?> Clip(string key, int seconds, CancellationToken ct) =>
        Bytes($"api/stream.mp4?src={Esc(key)}&duration={seconds}", ct);

    /// <summary>
    /// The response is disposed at once because only success matters; failures already threw inside
    /// Send.
    /// </summary>
    public async Task AddStream(string name, string url, CancellationToken ct) =>
        (await Send(HttpMethod.Put, $"api/streams?name={Esc(name)}&src={Esc(url)}", null, ct)).Dispose();

    /// <summary>يشيل البث؛ ما يرمي أبداً (يُستدعى بالتنظيف).</summary>
    public async Task RemoveStream(string name)
    {
        // The stream is removed by its src query key. Every exception is swallowed, including ones
        // from Send.
        try { (await Send(HttpMethod.Delete, $"api/streams?src={Esc(name)}", null, default)).Dispose(); }
        catch { }
    }

    /// <summary>عرض SDP من المتصفح، والرد SDP من go2rtc.</summary>
    public async Task<string> Answer(string stream, string sdpOffer, CancellationToken ct)
    {
        // The offer is sent raw with the application/sdp content type, and the answer body is
        // returned as text.
        using var body = new StringContent(sdpOffer, Encoding.UTF8, "application/sdp");
        using var res = await Send(HttpMethod.Post, $"api/webrtc?src={Esc(stream)}", body, ct);
        return await res.Content.ReadAsStringAsync(ct);
    }

    /// <summary>فحص TCP لعنوان الكاميرا ومنفذها (554 لو ما انذكر).</summary>
    public static async Task<bool> Reachable(string rtspUrl, TimeSpan timeout)
    {
        // Relative URLs and URLs without a host fail here without any network traffic.
        if (!Uri.TryCreate(rtspUrl, UriKind.Absolute, out var u) || u.Host.Length == 0)
            return false;
        try
        {
            // Cancellation by the timeout raises inside ConnectAsync and lands in the catch as
            // false.
            using var cts = new CancellationTokenSource(timeout);
            using var tcp = new TcpClient();
            // Uri has no default port for rtsp, so Port is -1 when the URL names none, and 554 is
            // used instead.
            await tcp.ConnectAsync(u.DnsSafeHost, u.Port > 0 ? u.Port : 554, cts.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Escaping keeps credentials and special characters from breaking the query; "a&amp;b" becomes
    /// "a%26b".
    /// </summary>
    private static string Esc(string s) => Uri.EscapeDataString(s);

    private async Task<byte[]?> Bytes(string path, CancellationToken ct)
    {
        using var res = await Send(HttpMethod.Get, path, null, ct);
        var data = await res.Content.ReadAsByteArrayAsync(ct);
        // A zero-length body becomes null, so callers only ever get non-empty bytes.
        return data.Length > 0 ? data : null;
    }

    /// <summary>الطلب؛ رد غير ناجح أو انقطاع يصير CameraException بنص go2rtc.</summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? body, CancellationToken ct)
    {
        HttpResponseMessage res;
        // The filter only converts HttpClient's own timeout; a cancellation the caller asked for
        // propagates unchanged.
        try { res = await http.SendAsync(new HttpRequestMessage(method, path) { Content = body }, ct); }
        catch (HttpRequestException ex) { throw new CameraException("go2rtc ما رد: " + ex.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new CameraException("go2rtc ما رد بالوقت"); }
        // On success the caller owns the response and must dispose it.
        if (res.IsSuccessStatusCode)
            return res;
        using (res)
        {
            // The trimmed error body becomes the message; an empty body gives, for example,
            // "go2rtc: 500".
            var text = (await res.Content.ReadAsStringAsync(ct)).Trim();
            throw new CameraException(text.Length > 0 ? text : $"go2rtc: {(int)res.StatusCode}");
        }
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so "sources", "name" and "url" bind case-insensitively.
    /// </summary>
    private record OnvifResult(List<OnvifSource>? Sources);
    private record OnvifSource(string? Name, string? Url);
}
