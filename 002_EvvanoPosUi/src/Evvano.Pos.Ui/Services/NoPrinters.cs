using Evvano.Pos.Printing;

namespace Evvano.Pos.Ui.Services;

/// <summary>المتصفح ما فيه طابعات على الطاولة — طابعات النظام متاحة في Windows.</summary>
public class NoPrinters : IPrinterCatalog
{
    public IReadOnlyList<string> Installed() => Array.Empty<string>();
    /// <summary>
    /// Always throws, and Installed lists no names to open.
    /// </summary>
    public IPrinterTransport Open(string name) =>
        throw new PrinterException("طابعات النظام متاحة في نسخة الويندوز فقط");
}
