/*
 * Renders a receipt, shift report, test page or kitchen ticket to a bitmap and turns it into an
 * ESC/POS raster job in Job. Send then delivers that job either over TCP to a network printer or
 * through the system-printer transport from the factory delegate. Settings are read through the
 * delegate on every call, so changes made in the settings screen apply to the next print. Failures
 * on the system-printer path are wrapped as PrinterException. Preview and PrintShift keep their
 * PNG in LastPreviewPng.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Offline;
using SkiaSharp;

namespace Evvano.Pos.Printing;

/// <summary>
/// يرسم الإيصال صورة ويرسلها للطابعة بأوامر ESC/POS: طابعة شبكة على TCP
/// أو طابعة النظام. أي خطأ يطلع PrinterException برسالة للكاشير.
/// </summary>
public class PrintService(Func<PrinterSettings> settings, Func<string, IPrinterTransport> openSystemPrinter)
{
    /// <summary>
    /// Configured is true only for Network with a non-blank host or for Windows with a non-blank
    /// name; None is always false.
    /// </summary>
    public bool Configured => Ready(settings());

    /// <summary>آخر صورة رسمناها (معاينة الإيصال أو تقرير الوردية).</summary>
    public byte[]? LastPreviewPng { get; private set; }

    public byte[] Preview(Receipt receipt, bool reprint = false)
    {
        // Preview needs no printer; it only renders and encodes.
        using var bmp = ReceiptRenderer.Render(receipt, settings().Paper, reprint);
        return LastPreviewPng = Png(bmp);
    }

    /// <summary>يطبع الإيصال، ويفتح الدرج مع النقدي والمقسّم لو مفعّل — إلا في إعادة الطباعة.</summary>
    public Task PrintReceipt(Receipt receipt, bool reprint)
    {
        var s = settings();
        // Job builds the full byte array before the bitmap is disposed, so Send never touches the
        // bitmap.
        using var bmp = ReceiptRenderer.Render(receipt, s.Paper, reprint);
        // The `is "cash" or "split"` pattern binds tighter than &&. The drawer opens only on a
        // first print of a cash or split sale with the setting on.
        var drawer = !reprint && s.OpenDrawerOnCash && receipt.Method is "cash" or "split";
        return Send(Job(bmp, drawer));
    }

    /// <summary>تقرير الوردية: يرجع الصورة دائمًا، ويطبعها لو فيه طابعة.</summary>
    public async Task<byte[]> PrintShift(LocalShift shift, ShiftTotals totals, string cafe, string branch, string device)
    {
        using var bmp = ShiftReport.Render(shift, totals, cafe, branch, device, settings().Paper);
        var png = LastPreviewPng = Png(bmp);
        // Without a printer the report is still returned and nothing throws.
        if (Configured) await Send(Job(bmp, false));
        return png;
    }

    public Task PrintTest(string cafe, string device)
    {
        using var bmp = ReceiptRenderer.TestPage(settings().Paper, cafe, device);
        return Send(Job(bmp, false));
    }

    /// <summary>
    /// Sends a reset and a drawer pulse only, with no image and no cut.
    /// </summary>
    public Task OpenDrawer() => Send([.. Init, .. Drawer]);

    public Task PrintKitchen(KitchenTicket ticket)
    {
        using var bmp = KitchenTicketRenderer.Render(ticket, settings().Paper);
        return Send(Job(bmp, false));
    }

    // ---------- ESC/POS ----------

    static readonly byte[] Init = [0x1B, 0x40];                      // ESC @
    static readonly byte[] Drawer = [0x1B, 0x70, 0x00, 0x19, 0xFA];   // ESC p 0: نبضة 50ms ثم 500ms
    static readonly byte[] Cut = [0x1D, 0x56, 0x42, 0x03];            // GS V 66 n: تغذية وقص

    /// <summary>الصورة نقطة بت (1 = أسود، الأعلى يسار) على أشرطة GS v 0 كل واحد 256 سطر.</summary>
    static byte[] Job(SKBitmap bmp, bool drawer)
    {
        // A non-Gray8 bitmap is converted into a disposable copy, and the original is left
        // untouched.
        using var copy = bmp.ColorType == SKColorType.Gray8 ? null : bmp.Copy(SKColorType.Gray8);
        var gray = copy ?? bmp;
        var px = gray.GetPixelSpan();
        // wb is the row width in bytes, rounded up. A width of 570 gives 72, and the last byte
        // carries 2 pixels plus 6 padding bits.
        int w = gray.Width, h = gray.Height, wb = (w + 7) / 8;
        var ms = new MemoryStream();
        ms.Write(Init);
        if (drawer) ms.Write(Drawer);
        // The image goes out in bands of at most 256 rows, so h = 600 sends bands of 256, 256 and
        // 88.
        for (var top = 0; top < h; top += 256)
        {
            var rows = Math.Min(256, h - top);
            // Width in bytes and band height are written as low/high byte pairs, so rows = 88
            // gives 88, 0.
            ms.Write([0x1D, 0x76, 0x30, 0x00, (byte)(wb % 256), (byte)(wb / 256), (byte)(rows % 256), (byte)(rows / 256)]);
            for (var y = top; y < top + rows; y++)
                for (var xb = 0; xb < wb; xb++)
                {
                    byte b = 0;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var x = xb * 8 + bit;
                        // A pixel darker than 128 sets its bit, with the leftmost pixel in the
                        // high bit. Padding past w stays 0, which prints white. RowBytes is used
                        // because rows may be padded.
                        if (x < w && px[y * gray.RowBytes + x] < 128) b |= (byte)(0x80 >> bit);
                    }
                    ms.WriteByte(b);
                }
        }
        ms.Write(Cut);
        return ms.ToArray();
    }

    async Task Send(byte[] data)
    {
        var s = settings();
        // Readiness is checked again here, so every print path fails with the same message when no
        // printer is chosen.
        if (!Ready(s)) throw new PrinterException("ما فيه طابعة محددة. اخترها من الإعدادات");
        if (s.Kind == PrinterKind.Network)
        {
            // Ready guarantees Host is non-blank, which is why the null-forgiving operator holds.
            await new NetworkPrinter(s.Host!.Trim(), s.Port).Send(data);
            return;
        }
        try { await openSystemPrinter(s.Name!).Send(data); }
        catch (PrinterException) { throw; }
        catch (Exception ex)
        {
            throw new PrinterException($"ما قدرنا نطبع على «{s.Name}». تأكد إن الطابعة شغالة وموصولة، أو اخترها من جديد في الإعدادات", ex);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each kind is paired with its own field.
    /// </summary>
    static bool Ready(PrinterSettings s)
        => s.Kind == PrinterKind.Network && !string.IsNullOrWhiteSpace(s.Host)
        || s.Kind == PrinterKind.Windows && !string.IsNullOrWhiteSpace(s.Name);

    static byte[] Png(SKBitmap bmp)
    {
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
