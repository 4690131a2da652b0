namespace Evvano.Pos.Printing;

using System.Net.Sockets;

/// <summary>Sends raw bytes to a printer. Driver receives ESC/POS (or the
/// HTML→raster→ESC/POS image path) already encoded.</summary>
public interface IPrinterTransport
{
    Task Send(byte[] data, CancellationToken ct = default);
}

/// <summary>طابعات النظام المثبتة على الجهاز.</summary>
public interface IPrinterCatalog
{
    IReadOnlyList<string> Installed();
    IPrinterTransport Open(string name);
}

/// <summary>خطأ طباعة برسالة للكاشير.</summary>
public class PrinterException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>طابعة شبكة (منفذ RAW، عادة 9100): اتصال قصير، نرسل البايتات ونقفل.</summary>
public sealed class NetworkPrinter(string host, int port) : IPrinterTransport
{
    public async Task Send(byte[] data, CancellationToken ct = default)
    {
        using var tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            await tcp.ConnectAsync(host, port, cts.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            await using var stream = tcp.GetStream();
            await stream.WriteAsync(data, cts.Token);
            await stream.FlushAsync(cts.Token);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            throw new PrinterException($"الطابعة على {host}:{port} ما ترد. تأكد إنها شغالة وموصولة بالشبكة وإن العنوان صحيح في الإعدادات", ex);
        }
    }
}
