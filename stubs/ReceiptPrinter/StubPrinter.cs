// Stands in for a network receipt printer (raw TCP, port 9100): every connection
// is one job; the ESC/POS raster it carries is written out as a PNG to look at.
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using SkiaSharp;

namespace ReceiptPrinter;

/// <summary>One received job: the raw bytes and what they said.</summary>
public sealed record PrintJob(int Number, DateTime At, byte[] Raw, string? PngPath, int Width, int Height,
    bool Cut, bool Drawer);

public sealed class StubPrinter : IDisposable
{
    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly List<PrintJob> _jobs = [];
    readonly Channel<PrintJob> _next = Channel.CreateUnbounded<PrintJob>();

    /// <param name="port">TCP port on 127.0.0.1; 0 picks a free one.</param>
    /// <param name="outDir">Folder for the PNGs, created if missing.</param>
    public StubPrinter(int port = 9100, string outDir = "printed")
    {
        OutDir = Path.GetFullPath(outDir);
        Directory.CreateDirectory(OutDir);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(Accept);
    }

    public int Port { get; }
    public string OutDir { get; }

    /// <summary>All jobs so far, oldest first.</summary>
    public IReadOnlyList<PrintJob> Jobs { get { lock (_jobs) return _jobs.ToList(); } }

    /// <summary>The next job not yet waited for (one already received counts).</summary>
    public async Task<PrintJob> NextJob(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));
        try { return await _next.Reader.ReadAsync(cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("no print job arrived");
        }
    }

    async Task Accept()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                using var ms = new MemoryStream();
                // The job ends only when the sender closes the connection. A real printer acts on
                // bytes as they arrive.
                await client.GetStream().CopyToAsync(ms, _stop.Token);
                var job = Decode(ms.ToArray());
                lock (_jobs) _jobs.Add(job);
                _next.Writer.TryWrite(job);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or SocketException) { }
        }
    }

    PrintJob Decode(byte[] raw)
    {
        int number;
        lock (_jobs) number = _jobs.Count + 1;
        var rows = new List<byte[]>();
        var widthBytes = 0;
        bool cut = false, drawer = false;
        // Only ESC @, ESC p, GS V and the GS v 0 raster are understood. Any other byte, including
        // plain text and other commands, is skipped one at a time, so text a real printer would
        // print never shows in the PNG.
        for (var i = 0; i < raw.Length;)
        {
            if (At(raw, i, 0x1B, 0x40)) i += 2;                                  // ESC @
            else if (At(raw, i, 0x1B, 0x70) && i + 5 <= raw.Length) { drawer = true; i += 5; } // ESC p m t1 t2
            else if (At(raw, i, 0x1D, 0x56) && i + 2 < raw.Length)                // GS V m [n]
            {
                cut = true;
                i += raw[i + 2] >= 65 ? 4 : 3;
            }
            else if (At(raw, i, 0x1D, 0x76) && i + 8 <= raw.Length && raw[i + 2] == 0x30) // GS v 0 m xL xH yL yH
            {
                var wb = raw[i + 4] + 256 * raw[i + 5];
                var h = raw[i + 6] + 256 * raw[i + 7];
                i += 8;
                widthBytes = Math.Max(widthBytes, wb);
                for (var y = 0; y < h && i + wb <= raw.Length; y++, i += wb) rows.Add(raw[i..(i + wb)]);
            }
            else i++;
        }

        string? png = null;
        var width = widthBytes * 8;
        if (rows.Count > 0)
        {
            png = Path.Combine(OutDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{number:D3}{(cut ? "-cut" : "")}{(drawer ? "-drawer" : "")}.png");
            using var bmp = new SKBitmap(new SKImageInfo(width, rows.Count, SKColorType.Gray8, SKAlphaType.Opaque));
            var px = bmp.GetPixelSpan();
            for (var y = 0; y < rows.Count; y++)
                for (var x = 0; x < width; x++)
                {
                    var on = x / 8 < rows[y].Length && (rows[y][x / 8] & (0x80 >> (x % 8))) != 0;
                    px[y * bmp.RowBytes + x] = on ? (byte)0 : (byte)255;
                }
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }
        return new PrintJob(number, DateTime.Now, raw, png, width, rows.Count, cut, drawer);
    }

    static bool At(byte[] b, int i, byte a, byte c) => i + 1 < b.Length && b[i] == a && b[i + 1] == c;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _next.Writer.TryComplete();
    }
}
