/*
 * Renders a Blazor dialog in which a cashier enters a manual discount, either for one cart line or
 * for the whole bill, as a percent or as a fixed amount. The raw text in _value is parsed again on
 * every render into Value, turned into a money Amount against Base, and checked by Error; the
 * apply button stays disabled while Error is set or Amount is zero. Apply opens an approval
 * overlay when nobody has granted a discount yet and the user lacks the void right. Otherwise, or
 * once approved, Commit records the granter and writes the discount to the Cart. Remove clears the
 * discount, and both paths close through OnClose.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Evvano.Pos.Api;
using Evvano.Pos.Sales;
using Evvano.Pos.Ui.Services;

namespace Evvano.Pos.Ui.Components;

/// <summary>Manual discount on an order. <see cref="Line"/> null → whole-bill discount,
/// saved on the cashier's open order via <see cref="Cart.SetOrderDiscount"/>. With a line → line
/// discount. Entered as a percent or as an amount.</summary>
public class DiscountDialog : PosComponent
{
    /// <summary>
    /// A null Line selects bill mode, which picks the Base, the Existing test, the note picker and
    /// the Cart setter used below.
    /// </summary>
    [Parameter] public CartLine? Line { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    private Cart C => S.Cart;
    /// <summary>
    /// The bill discount is taken after line discounts: a subtotal of 200 with 20 of line discounts
    /// gives a Base of 180.
    /// </summary>
    private decimal Base => Line?.Gross ?? (C.Subtotal - C.LineDiscounts);
    /// <summary>
    /// Existing decides whether the remove button is rendered in the footer.
    /// </summary>
    private bool Existing => Line is not null ? Line.HasDiscount : C.OrderDiscount > 0;

    /// <summary>percent mode flips the question: 10 → 10% of Base, capped at Base</summary>
    private bool _pct = true;
    /// <summary>
    /// The input box, the NumPad and the quick chips all share this raw text.
    /// </summary>
    private string _value = "";
    /// <summary>
    /// The invariant culture makes '.' the decimal point on any device; empty or malformed text
    /// gives null, which yields no Error and an Amount of 0.
    /// </summary>
    private decimal? Value => decimal.TryParse(_value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    /// <summary>
    /// In percent mode with a Base of 37.50 and a value of 15, the result is 5.625, rounded away
    /// from zero to 5.63. The percent is clamped to 100, so Amount never exceeds Base. In amount
    /// mode the value is used as typed, and zero or negative gives 0.
    /// </summary>
    private decimal Amount => Value is > 0 and var v ? (_pct ? decimal.Round(Base * decimal.Min(v, 100) / 100, 2, MidpointRounding.AwayFromZero) : v) : 0m;
    /// <summary>
    /// A negative value passes this check, but its Amount of 0 still blocks Apply.
    /// </summary>
    private string? Error => Value switch
    {
        null => null,
        > 100 when _pct => "النسبة من 1 إلى 100",
        _ when !_pct && Value > Base => "الخصم أكبر من السعر",
        _ => null,
    };
    /// <summary>
    /// Switching mode clears the text so a percent is not reread as an amount; clicking the active
    /// mode keeps it.
    /// </summary>
    private void Mode(bool pct) { if (_pct != pct) { _pct = pct; _value = ""; } }
    /// <summary>
    /// Formats with at most two decimals and no grouping, so 10 becomes "10" and 12.5 becomes
    /// "12.5".
    /// </summary>
    private static string P(decimal p) => p.ToString("0.##", CultureInfo.InvariantCulture);

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // A line percent takes precedence over a line amount. A bill discount is read back from
        // OrderDiscount in amount mode, together with its note.
        if (Line?.DiscountPct is { } pct) { _pct = true; _value = P(pct); }
        else if (Line?.DiscountAmount is { } a) { _pct = false; _value = P(a); }
        else if (Line is null && C.OrderDiscount > 0) { _pct = false; _value = P(C.OrderDiscount); _note = C.OrderDiscountNote; }
    }

    /// <summary>note picker — shown only on the whole-bill discount (a line has no note).</summary>
    private static readonly string[] NoteOptions = ["خصم موظف", "عميل دائم", "تعويض للعميل", "عرض اليوم"];
    /// <summary>
    /// Stays null for a line discount, because the picker is only rendered in bill mode.
    /// </summary>
    private string? _note;

    private static readonly decimal[] QuickPcts = [5, 10, 15, 20, 25, 50, 100];

    private Task Close() => OnClose.InvokeAsync();

    private async Task Apply()
    {
        // Repeats the checks that disable the apply button.
        if (Error is not null || Amount <= 0) return;
        // ask for approval before committing when nobody granted the discount yet and the
        // operator can't reduce a price (the same policy as void)
        if (C.DiscountById is null && !S.UserCanVoid) { _approve = true; return; }
        await Commit();
    }

    /// <summary>
    /// While true, ApprovalDialog is rendered; Approved and cancel both reset it.
    /// </summary>
    private bool _approve;

    /// <summary>an active employee entered their own PIN — grant the discount in their name</summary>
    private async Task Approved(StaffMember who)
    {
        _approve = false;
        S.ApproveDiscount(who);
        await Commit();
    }

    /// <summary>set the discount, grant it in the operator's name when nobody granted it yet</summary>
    private async Task Commit()
    {
        // Once DiscountById is set, here or in Approved, Apply skips the approval prompt for later
        // discounts on the same cart.
        if (C.DiscountById is null) S.ApproveDiscount(null);
        // Passes the entered value, not Amount, so in percent mode the Cart receives the percent
        // itself.
        _ = decimal.TryParse(_value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v);
        // For a line, exactly one of percent and amount is non-null.
        var err = Line is null
            ? (_pct ? C.SetOrderDiscountPct(v, _note) : C.SetOrderDiscount(v, _note))
            : C.SetLineDiscount(Line, _pct ? v : null, _pct ? null : v);
        // The Cart reports a refusal as a message; the dialog stays open and shows it as a
        // warning.
        if (err is not null) { S.Say(err, NoticeKind.Warn); return; }
        await OnClose.InvokeAsync();
    }

    private async Task Remove()
    {
        // Returned messages are ignored here, and the dialog closes either way.
        if (Line is not null) C.SetLineDiscount(Line, null, null);
        else C.SetOrderDiscount(0, null);
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Each call site has a fixed sequence number, and the chip loop reuses its numbers on every
    /// pass, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "overlay");
        // Clicking the backdrop closes the dialog without applying anything.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "dialog discount-dialog");
        // Stops clicks inside the dialog from reaching the backdrop's close handler.
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        // head
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dialog-head");
        b.OpenElement(8, "h2");
        b.AddContent(9, Line is null ? "خصم على الفاتورة" : "خصم على " + Line.Product.Name);
        b.CloseElement();
        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "x");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddContent(13, "✕");
        b.CloseElement();
        b.CloseElement();

        // body
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "dialog-body two-col");

        // left column: base price, mode, quick percents, note, result
        b.OpenElement(16, "div");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "due");
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "muted");
        b.AddContent(21, Line is not null
            ? $"السعر ({Line.Qty} × {Line.Unit.ToString("0.00", CultureInfo.InvariantCulture)})"
            : "الإجمالي قبل خصم الفاتورة");
        b.CloseElement();
        b.OpenElement(22, "span");
        b.AddAttribute(23, "class", "due-amount ltr-num");
        b.AddContent(24, PosSession.Money(Base));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "seg");
        b.OpenElement(27, "button");
        b.AddAttribute(28, "type", "button");
        b.AddAttribute(29, "class", _pct ? "on" : "");
        b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mode(true)));
        b.AddContent(31, "نسبة ٪");
        b.CloseElement();
        b.OpenElement(32, "button");
        b.AddAttribute(33, "type", "button");
        b.AddAttribute(34, "class", !_pct ? "on" : "");
        b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mode(false)));
        b.AddContent(36, "مبلغ ر.س");
        b.CloseElement();
        b.CloseElement();

        if (_pct)
        {
            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "quick");
            foreach (var p in QuickPcts)
            {
                b.OpenElement(39, "button");
                b.AddAttribute(40, "type", "button");
                // A chip is lit only on an exact text match: typing "10.0" does not light the 10
                // chip, because P(10) is "10".
                b.AddAttribute(41, "class", "chip lg " + (_value == P(p) ? "on" : ""));
                b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _value = P(p)));
                b.OpenElement(43, "span");
                b.AddAttribute(44, "class", "ltr-num");
                b.AddContent(45, P(p));
                b.AddContent(46, "%");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        if (Line is null)
        {
            // Reasons gets the note through a Value and ValueChanged pair, so a choice lands in
            // _note.
            b.OpenComponent<Reasons>(47);
            b.AddComponentParameter(48, "Options", NoteOptions);
            b.AddComponentParameter(49, "Value", _note);
            b.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _note = v));
            b.CloseComponent();
        }

        b.OpenElement(51, "div");
        // When Error is set, its text replaces the label and the resulting price is hidden.
        b.AddAttribute(52, "class", "change " + (Error is not null ? "short" : ""));
        b.OpenElement(53, "span");
        b.AddContent(54, Error ?? "بعد الخصم");
        b.CloseElement();
        if (Error is null)
        {
            b.OpenElement(55, "span");
            b.AddAttribute(56, "class", "ltr-num");
            // Amount mode rejects amounts above Base, and percent mode caps at 100%, so this is
            // never negative.
            b.AddContent(57, PosSession.Money(Base - Amount));
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();

        // right column: value entry
        b.OpenElement(58, "div");
        b.OpenElement(59, "label");
        b.AddAttribute(60, "class", "field");
        b.OpenElement(61, "span");
        b.AddContent(62, _pct ? "النسبة" : "مبلغ الخصم");
        b.CloseElement();
        b.OpenElement(63, "input");
        b.AddAttribute(64, "class", "input lg ltr");
        b.AddAttribute(65, "inputmode", "decimal");
        b.AddAttribute(66, "placeholder", "0");
        b.AddAttribute(67, "value", BindConverter.FormatValue(_value));
        // Updates on every keystroke, so Amount, Error and the chip highlight refresh live.
        b.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, v => _value = v ?? "", _value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenComponent<NumPad>(69);
        b.AddComponentParameter(70, "Max", _pct ? 3 : 6);
        b.AddComponentParameter(71, "Value", _value);
        b.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _value = v));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();

        // foot
        b.OpenElement(73, "div");
        b.AddAttribute(74, "class", "dialog-foot row");
        if (Existing)
        {
            b.OpenElement(75, "button");
            b.AddAttribute(76, "class", "btn ghost lg");
            b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
            b.AddContent(78, "شيل الخصم");
            b.CloseElement();
        }
        b.OpenElement(79, "button");
        b.AddAttribute(80, "class", "btn primary lg grow");
        // Also disabled while the session is Busy.
        b.AddAttribute(81, "disabled", Error is not null || Amount <= 0 || S.Busy);
        b.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
        b.AddContent(83, "تطبيق الخصم ");
        b.AddContent(84, Amount > 0 ? PosSession.Money(Amount) : "");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        // Rendered after both dialog divs close, so it sits beside the backdrop rather than inside
        // it, and its clicks do not trigger Close.
        if (_approve)
        {
            b.OpenComponent<ApprovalDialog>(85);
            b.AddComponentParameter(86, "What", "الخصم");
            b.AddComponentParameter(87, "OnApproved", EventCallback.Factory.Create<StaffMember>(this, Approved));
            b.AddComponentParameter(88, "OnCancel", EventCallback.Factory.Create(this, () => _approve = false));
            b.CloseComponent();
        }
    }
}
