// A stand-in for go2rtc: the few HTTP API calls the register uses, on streams of stand-in RTSP cameras.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Go2Rtc.Stub;

public static class Go2RtcStub
{
    /// <summary>args: -c config.yaml (api.listen and streams as the register writes them).</summary>
    public static WebApplication Build(string[] args)
    {
        var i = Array.IndexOf(args, "-c");
        var (listen, config) = i >= 0 && i + 1 < args.Length ? ReadConfig(File.ReadAllText(args[i + 1])) : (":1984", []);
        var streams = new ConcurrentDictionary<string, string>(config);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls("http://" + (listen.StartsWith(':') ? "0.0.0.0" + listen : listen));
        var app = builder.Build();

        app.MapGet("/api", () => Results.Json(new { version = "stand-in" }));

        // discovery: RTSP ports that answer on this machine
        app.MapGet("/api/onvif", async () =>
        {
            // Unlike go2rtc, which searches the network for ONVIF devices, this only tries a TCP
            // connect to ports 554 and 8554 on loopback, each cut off after 500 ms.
            var sources = new List<object>();
            foreach (var port in new[] { 554, 8554 })
                if (await Connects("127.0.0.1", port))
                    sources.Add(new { name = $"Camera 127.0.0.1:{port}", url = $"rtsp://127.0.0.1:{port}/" });
            return Results.Json(new { sources });
        });

        // go2rtc takes this picture from the camera. Here it is drawn, and the camera is only
        // asked whether it answers a DESCRIBE.
        app.MapGet("/api/frame.jpeg", async (string? src) =>
            await WithCamera(streams, src, name => Results.Bytes(Draw(name, DateTime.Now), "image/jpeg")));
        app.MapGet("/api/frame.mp4", async (string? src) =>
            await WithCamera(streams, src, name => Results.Bytes(Mp4(name, 1), "video/mp4")));
        app.MapGet("/api/stream.mp4", async (string? src, int? duration) =>
            await WithCamera(streams, src, name => Results.Bytes(Mp4(name, Math.Max(1, duration ?? 1)), "video/mp4")));

        app.MapPut("/api/streams", (string? name, string? src) =>
        {
            if (string.IsNullOrEmpty(src))
                return Results.Text("src is required", statusCode: 400);
            streams[string.IsNullOrEmpty(name) ? src : name] = src;
            return Results.Ok();
        });
        app.MapDelete("/api/streams", (string? src) =>
        {
            streams.TryRemove(src ?? "", out _);
            return Results.Ok();
        });

        app.MapPost("/api/webrtc", async (string? src, HttpRequest req) =>
        {
            var offer = await new StreamReader(req.Body).ReadToEndAsync();
            // Every ICE candidate is dropped and none is added, and the fingerprint is random
            // bytes that match no certificate. So, unlike go2rtc's answer, no connection or media
            // follows.
            return await WithCamera(streams, src, _ => Results.Text(Answer(offer), "application/sdp"));
        });
        return app;
    }

    /// <summary>Just the YAML that the register writes: api.listen and streams of "name": "url".</summary>
    private static (string Listen, Dictionary<string, string> Streams) ReadConfig(string yaml)
    {
        // Only one level of "key: value" lines under api and streams is read. go2rtc parses full
        // YAML, such as a list of several sources for one stream, which this does not take as a
        // list.
        var listen = ":1984";
        var streams = new Dictionary<string, string>();
        var section = "";
        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#'))
                continue;
            if (!line.StartsWith(' '))
            {
                section = line.TrimEnd(':', ' ');
                continue;
            }
            var (key, value) = Pair(line.Trim());
            if (section == "api" && key == "listen")
                listen = value;
            else if (section == "streams")
                streams[key] = value;
        }
        return (listen, streams);
    }

    /// <summary>key: value, each plain or double-quoted.</summary>
    private static (string Key, string Value) Pair(string s)
    {
        string key;
        if (s.StartsWith('"'))
            key = Unquote(ref s);
        else
        {
            var colon = Math.Max(0, s.IndexOf(':'));
            key = s[..colon].Trim();
            s = s[colon..];
        }
        s = s.TrimStart().StartsWith(':') ? s.TrimStart()[1..].Trim() : "";
        return (key, s.StartsWith('"') ? Unquote(ref s) : s);
    }

    /// <summary>A double-quoted scalar at the start of s; s keeps the rest.</summary>
    private static string Unquote(ref string s)
    {
        var sb = new StringBuilder();
        var i = 1;
        for (; i < s.Length && s[i] != '"'; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length)
            {
                sb.Append(s[i]);
                continue;
            }
            var c = s[++i];
            if (c == 'x' && i + 2 < s.Length)
            {
                sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
                sb.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
        }
        s = i < s.Length ? s[(i + 1)..] : "";
        return sb.ToString();
    }

    /// <summary>404 for an unknown stream, 500 when its camera does not answer a DESCRIBE.</summary>
    private static async Task<IResult> WithCamera(ConcurrentDictionary<string, string> streams, string? src, Func<string, IResult> ok)
    {
        if (src is null || !streams.TryGetValue(src, out var url))
            return Results.Text($"stream not found: {src}", statusCode: 404);
        return await Describes(url) ? ok(src) : Results.Text($"camera not answering: {Safe(url)}", statusCode: 500);
    }

    /// <summary>The url without user and password.</summary>
    private static string Safe(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped) : url;

    private static async Task<bool> Connects(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Does the camera answer an RTSP DESCRIBE with 200?</summary>
    private static async Task<bool> Describes(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host.Length == 0)
            return false;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(u.DnsSafeHost, u.Port > 0 ? u.Port : 554, cts.Token);
            var net = tcp.GetStream();
            await net.WriteAsync(Encoding.ASCII.GetBytes($"DESCRIBE {Safe(url)} RTSP/1.0\r\nCSeq: 1\r\nAccept: application/sdp\r\n\r\n"), cts.Token);
            var status = await new StreamReader(net, Encoding.ASCII).ReadLineAsync(cts.Token);
            return status?.StartsWith("RTSP/1.0 200") == true;
        }
        catch { return false; }
    }

    /// <summary>A drawn frame with the stream name and time.</summary>
    private static byte[] Draw(string name, DateTime at)
    {
        using var surface = SKSurface.Create(new SKImageInfo(640, 360));
        var c = surface.Canvas;
        using (var bg = new SKPaint { Shader = SKShader.CreateLinearGradient(new(0, 0), new(640, 360),
                   [new SKColor(0x1e, 0x3a, 0x5f), new SKColor(0x0b, 0x13, 0x20)], SKShaderTileMode.Clamp) })
            c.DrawRect(0, 0, 640, 360, bg);
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var big = new SKFont(SKTypeface.Default, 56);
        using var small = new SKFont(SKTypeface.Default, 28);
        c.DrawText(name, 320, 160, SKTextAlign.Center, big, paint);
        c.DrawText(at.ToString("yyyy-MM-dd HH:mm:ss"), 320, 220, SKTextAlign.Center, small, paint);
        paint.Color = new SKColor(0xff, 0x45, 0x45);
        c.DrawCircle(40, 40, 12, paint);
        using var tiny = new SKFont(SKTypeface.Default, 18);
        c.DrawText("go2rtc stand-in", 60, 47, SKTextAlign.Left, tiny, paint);
        using var img = surface.Snapshot();
        using var jpg = img.Encode(SKEncodedImageFormat.Jpeg, 85);
        return jpg.ToArray();
    }

    /// <summary>A stand-in, not a muxer: an ftyp box then an mdat holding one drawn JPEG per second (no moov, players won't play it).</summary>
    private static byte[] Mp4(string name, int seconds)
    {
        var now = DateTime.Now;
        var ms = new MemoryStream();
        Box(ms, "ftyp", [.. "isom"u8, 0, 0, 2, 0, .. "isommp41"u8]);
        Box(ms, "mdat", [.. Enumerable.Range(0, seconds).SelectMany(i => Draw(name, now.AddSeconds(i)))]);
        return ms.ToArray();
    }

    private static void Box(Stream s, string type, byte[] body)
    {
        var size = 8 + body.Length;
        s.Write([(byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size]);
        s.Write(Encoding.ASCII.GetBytes(type));
        s.Write(body);
    }

    /// <summary>An SDP answer: the offer's media sections with directions flipped, fresh ICE credentials and a fingerprint.</summary>
    private static string Answer(string offer)
    {
        var ufrag = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        var pwd = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        var fingerprint = string.Join(':', RandomNumberGenerator.GetBytes(32).Select(b => b.ToString("X2")));
        string[] ours = [$"a=ice-ufrag:{ufrag}", $"a=ice-pwd:{pwd}", $"a=fingerprint:sha-256 {fingerprint}", "a=setup:active"];
        string[] dropped = ["a=ice-", "a=fingerprint:", "a=setup:", "a=candidate:", "a=end-of-candidates", "a=ssrc", "a=msid"];
        var sb = new StringBuilder();
        var pending = false;   // our lines go before the first a= of each media section
        void Flush()
        {
            if (pending)
                foreach (var l in ours)
                    sb.Append(l).Append("\r\n");
            pending = false;
        }
        foreach (var raw in offer.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0 || dropped.Any(line.StartsWith))
                continue;
            if (line.StartsWith("o="))
                line = $"o=- {RandomNumberGenerator.GetInt32(int.MaxValue)} 2 IN IP4 127.0.0.1";
            line = line switch
            {
                "a=sendonly" => "a=recvonly",
                "a=recvonly" => "a=sendonly",
                _ => line,
            };
            if (line.StartsWith("m="))
            {
                Flush();
                pending = true;
            }
            else if (line.StartsWith("a="))
                Flush();
            sb.Append(line).Append("\r\n");
        }
        Flush();
        return sb.ToString();
    }
}
