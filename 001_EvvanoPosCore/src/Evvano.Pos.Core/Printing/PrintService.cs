using Evvano.Pos.Api;
using Evvano.Pos.Offline;

namespace Evvano.Pos.Printing;

/// <summary>SKELETON</summary>
public class PrintService(Func<PrinterSettings> settings, Func<string, IPrinterTransport> openSystemPrinter)
{
    public bool Configured => false;
    public byte[]? LastPreviewPng { get; private set; }
    public byte[] Preview(Receipt receipt, bool reprint = false) => throw new NotImplementedException();
    public Task PrintReceipt(Receipt receipt, bool reprint) => throw new NotImplementedException();
    public Task<byte[]> PrintShift(LocalShift shift, ShiftTotals totals, string cafe, string branch, string device) => throw new NotImplementedException();
    public Task PrintTest(string cafe, string device) => throw new NotImplementedException();
    public Task OpenDrawer() => throw new NotImplementedException();
    public Task PrintKitchen(KitchenTicket ticket) => throw new NotImplementedException();
}
