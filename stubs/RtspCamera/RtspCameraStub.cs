// A stand-in for an RTSP camera: answers RTSP/1.0 requests (one H264 track), sends no media.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RtspCamera.Stub;

/// <summary>Listens on 127.0.0.1:port (0 = any free port, see Port) until disposed.</summary>
public sealed class RtspCameraStub : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public int Port { get; }

    public RtspCameraStub(int port = 8554)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Accept();
    }

    private async Task Accept()
    {
        try
        {
            while (true)
                _ = Serve(await _listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch { }   // stopped
    }

    private async Task Serve(TcpClient tcp)
    {
        using (tcp)
            try
            {
                var net = tcp.GetStream();
                var reader = new StreamReader(net, Encoding.ASCII);
                while (await reader.ReadLineAsync(_stop.Token) is { } first)
                {
                    if (first.Length == 0)
                        continue;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    while (await reader.ReadLineAsync(_stop.Token) is { Length: > 0 } h)
                        if (h.IndexOf(':') is var i and > 0)
                            headers[h[..i].Trim()] = h[(i + 1)..].Trim();
                    if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out var len) && len > 0)
                        await reader.ReadBlockAsync(new char[len], _stop.Token);   // body not used
                    var parts = first.Split(' ');
                    var reply = Reply(parts[0], parts.Length > 1 ? parts[1] : "", headers);
                    await net.WriteAsync(Encoding.ASCII.GetBytes(reply), _stop.Token);
                    if (parts[0] == "TEARDOWN")
                        break;
                }
            }
            catch { }   // client gone or stopped
    }

    private static string Reply(string method, string url, Dictionary<string, string> headers)
    {
        var head = new StringBuilder();
        var body = "";
        var status = "200 OK";
        switch (method)
        {
            case "OPTIONS":
                head.Append("Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n");
                break;
            case "DESCRIBE":
                body = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=Stand-in camera\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\n"
                    + "m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\na=control:trackID=1\r\n";
                head.Append($"Content-Base: {url.TrimEnd('/')}/\r\nContent-Type: application/sdp\r\nContent-Length: {body.Length}\r\n");
                break;
            case "SETUP":
                // The client's Transport is echoed back with no server ports added. The session id
                // is one fixed value for every client, where a real camera gives each session its
                // own.
                head.Append($"Transport: {headers.GetValueOrDefault("Transport", "RTP/AVP;unicast")}\r\nSession: 12345678;timeout=60\r\n");
                break;
            case "PLAY":
            case "TEARDOWN":
                head.Append("Session: 12345678\r\n");
                break;
            default:
                status = "405 Method Not Allowed";
                head.Append("Allow: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n");
                break;
        }
        var cseq = headers.TryGetValue("CSeq", out var n) ? $"CSeq: {n}\r\n" : "";
        return $"RTSP/1.0 {status}\r\n{cseq}{head}\r\n{body}";
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
