/*
 * Customer-facing page at /display that mirrors the cashier's session. When the cart is empty it
 * shows a welcome message. While items are rung up it shows the cart lines, their discounts and
 * the total. For ten seconds after checkout it shows a thank-you screen with the last receipt's
 * total, change and code. It re-renders on session changes through PosComponent and adds a
 * two-second timer so the thank-you screen expires even when the session raises no change.
 */
using System.Globalization;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Evvano.Pos.Ui.Components;

[Route("/display")]
public class CustomerDisplay : PosComponent, IDisposable
{
    /// <summary>
    /// Its callback runs on a thread-pool thread, which is why it re-renders through InvokeAsync
    /// rather than calling StateHasChanged directly.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>بعد الدفع تظهر شاشة الشكر عشر ثوانٍ ثم تعود.</summary>
    private bool ThankYou =>
        S.Cart.IsEmpty && S.LastCheckoutAt is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(10);

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // نعيد الرسم كل ثانيتين حتى تختفي شاشة الشكر بعد عشر ثوانٍ.
        _timer = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, 2000, 2000);
    }

    /// <summary>
    /// Disposes the timer before the base removes the Changed handler; otherwise the timer would
    /// keep firing after the component is gone.
    /// </summary>
    public override void Dispose()
    {
        _timer?.Dispose();
        base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cdisp");
        builder.AddAttribute(2, "dir", "rtl");
        builder.AddAttribute(3, "lang", "ar");

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "cdisp-top");
        // If Device is null the whole chain is null, so the letter mark is shown; the logo is used
        // only when both a device and a logo are present.
        if (S.Device?.Cafe.Logo != null)
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "class", "cdisp-logo");
            builder.AddAttribute(8, "src", S.Device.Cafe.Logo);
            builder.AddAttribute(9, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(10, "<span class=\"logo-mark\">ق</span>");
        }
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cdisp-cafe");
        // Falls back to a fixed name when no device is loaded.
        builder.AddContent(13, S.Device?.Cafe.Name ?? "صب لي");
        builder.CloseElement();
        builder.CloseElement();

        // Needs both ThankYou (empty cart and last checkout less than ten UTC seconds ago) and a
        // LastReceipt; if the receipt is null, the empty-cart welcome below is shown instead.
        if (ThankYou && S.LastReceipt is { } receipt)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "cdisp-center");
            builder.AddMarkupContent(16, "<div class=\"cdisp-thanks\">شكرًا لك ☕</div>\n");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "cdisp-total ltr-num");
            builder.AddContent(19, PosSession.Money(receipt.Total));
            builder.CloseElement();
            // Change is shown only when present and positive, so an exact payment of 0 hides the
            // row.
            if (receipt.Change is decimal change && change > 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "cdisp-change");
                builder.AddMarkupContent(22, "الباقي ");
                builder.OpenElement(23, "b");
                builder.AddAttribute(24, "class", "ltr-num");
                builder.AddContent(25, PosSession.Money(change));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "muted");
            builder.AddMarkupContent(28, "فاتورة ");
            builder.AddContent(29, receipt.Code);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (S.Cart.IsEmpty)
        {
            builder.AddMarkupContent(30,
                "<div class=\"cdisp-center\"><div class=\"cdisp-welcome\">أهلًا بك</div>\n" +
                "<div class=\"muted\">اطلب مسبقًا من تطبيق صب لي واستلم بدون انتظار</div></div>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "cdisp-body");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "cdisp-lines");
            foreach (var line in S.Cart.Lines)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "cdisp-line");
                // Keys each row by its cart line, so adding or removing a line keeps the other
                // rows' elements matched to their own lines.
                builder.SetKey(line.Key);
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "cdisp-qty ltr-num");
                builder.AddContent(39, line.Qty);
                builder.AddMarkupContent(40, "×");
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n");
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "cdisp-name");
                builder.AddContent(44, line.Product.Name);
                // The options text is rendered only when it is not null.
                if (line.OptionsText != null)
                {
                    builder.OpenElement(45, "small");
                    builder.AddContent(46, line.OptionsText);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "ltr-num");
                builder.AddContent(50, PosSession.Money(line.Total));
                builder.CloseElement();
                builder.CloseElement();

                // The per-line discount row follows its line, using "0.00" with the invariant
                // culture rather than Money; for example, a Discount of 1.5 shows as "-1.50".
                if (line.HasDiscount)
                {
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "cdisp-disc");
                    builder.AddContent(53, line.DiscountText);
                    builder.AddContent(54, " ");
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "ltr-num");
                    builder.AddContent(57, "-");
                    builder.AddContent(58, line.Discount.ToString("0.00", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "cdisp-sum");
            // The cart-wide savings line appears only when the cart reports a discount.
            if (S.Cart.HasDiscount)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "cdisp-disc big");
                builder.AddMarkupContent(64, "وفّرت ");
                builder.OpenElement(65, "b");
                builder.AddAttribute(66, "class", "ltr-num");
                builder.AddContent(67, PosSession.Money(S.Cart.Discount));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(68, "<div class=\"muted\">الإجمالي شامل الضريبة</div>\n");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "cdisp-total ltr-num");
            // The grand total comes from the cart itself, not from summing the rendered line
            // totals here.
            builder.AddContent(71, PosSession.Money(S.Cart.Total));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "muted tiny");
            // Count is rendered as a bare number followed by the unit word.
            builder.AddContent(75, S.Cart.Count);
            builder.AddMarkupContent(76, " صنف");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
