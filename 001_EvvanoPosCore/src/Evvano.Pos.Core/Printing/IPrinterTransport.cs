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
