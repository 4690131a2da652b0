/*
 * Defines printer connection kinds and paper widths, and holds the printer chosen for this device.
 * The defaults are no printer, port 9100, 80 mm paper and auto-print on.
 */
namespace Evvano.Pos.Printing;

public enum PrinterKind { None, Windows, Network }
/// <summary>
/// Each value equals its width in millimetres, so casting gives 80 or 58.
/// </summary>
public enum PaperWidth { Mm80 = 80, Mm58 = 58 }

/// <summary>الطابعة المختارة لهذا الجهاز — تُحفظ باسم "printer".</summary>
public class PrinterSettings
{
    public PrinterKind Kind { get; set; } = PrinterKind.None;
    /// <summary>اسم طابعة النظام.</summary>
    public string? Name { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; } = 9100;
    public PaperWidth Paper { get; set; } = PaperWidth.Mm80;
    public bool AutoPrint { get; set; } = true;
    public bool OpenDrawerOnCash { get; set; }
}
