// Stands in for a network receipt printer: writes every job it gets as a PNG.
// Usage: ReceiptPrinter [port=9100] [outDir=./printed]
using ReceiptPrinter;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var outDir = args.Length > 1 ? args[1] : "printed";

using var printer = new StubPrinter(port, outDir);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Receipt printer listening on 127.0.0.1:{printer.Port}, writing to {printer.OutDir}. Ctrl+C to stop.");

try
{
    while (true)
    {
        var j = await printer.NextJob(Timeout.InfiniteTimeSpan, stop.Token);
        Console.WriteLine($"#{j.Number} {j.Raw.Length} bytes, {j.Width}x{j.Height}"
            + (j.Cut ? ", cut" : "") + (j.Drawer ? ", drawer kick" : "")
            + (j.PngPath is null ? "" : $" -> {j.PngPath}"));
    }
}
catch (OperationCanceledException) { }
