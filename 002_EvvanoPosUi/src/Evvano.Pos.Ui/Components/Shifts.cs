/*
 * Two hand-built Blazor components manage the cash-drawer shift: ShiftPanel shows the open shift's
 * totals, takes a counted cash amount and either prints an X report or closes the shift through S,
 * and OpenShiftDialog takes the opening cash and calls S.OpenShift. Both keep the typed or NumPad
 * text as a string and parse it on every read with the invariant culture, rejecting negatives, and
 * their action buttons stay disabled while the amount does not parse. In ShiftPanel, a non-null
 * _result switches the view from the open-shift form to the closed summary. Once the shift is
 * closed, dismissing the panel goes through Done, which also locks the session.
 */
using System.Globalization;
using Evvano.Pos.Offline;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>الوردية والإقفال وتقرير Z.</summary>
public class ShiftPanel : PosComponent
{
    /// <summary>
    /// Raw text shared by the input box and the NumPad; it is only turned into a number through
    /// Counted.
    /// </summary>
    private string _counted = "";
    private string _note = "";
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Data URL of the last report image, from either an X print or the Z close; later prints
    /// overwrite it and nothing in this class sets it back to null.
    /// </summary>
    private string? _png;
    /// <summary>
    /// Set once CloseShift returns a result; from then on the body shows the closed summary instead
    /// of the form.
    /// </summary>
    private (LocalShift shift, ShiftTotals totals, byte[] png)? _result;

    /// <summary>
    /// Empty text fails TryParse and gives null, so closing needs a typed amount, unlike
    /// OpenShiftDialog where empty means 0. NumberStyles.Number allows thousands separators, so
    /// "1,200.5" gives 1200.5, while "-5" gives null.
    /// </summary>
    private decimal? Counted => decimal.TryParse(_counted, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : null;

    private async Task PrintX()
    {
        // A null result leaves any earlier image in place.
        var r = await S.PrintX();
        if (r is not null) _png = "data:image/png;base64," + Convert.ToBase64String(r);
    }

    private async Task CloseShift()
    {
        // The button is already disabled while Counted is null; this guard also covers calls that
        // bypass it.
        if (Counted is not { } c) return;
        _result = await S.CloseShift(c, _note);
        // _result is kept even when the image is empty, so the view still switches to the closed
        // summary and only the preview stays as it was.
        if (_result is { png.Length: > 0 } r) _png = "data:image/png;base64," + Convert.ToBase64String(r.png);
    }

    private async Task Done()
    {
        // The parent is notified first, and the session is locked only after that callback
        // completes.
        await OnClose.InvokeAsync();
        S.Lock();
    }

    /// <summary>
    /// Shared by the overlay click and the ✕ button: before a close it only dismisses the panel,
    /// after a close it also locks.
    /// </summary>
    private Task Close() => _result is not null ? Done() : OnClose.InvokeAsync();

    private static string DiffLabel(LocalShift s)
    {
        // Missing amounts count as 0. Counted 480 against expected 500 gives −20, so the shortage
        // label is shown; 520 gives +20 and the surplus label.
        var d = (s.CountedCash ?? 0) - (s.ExpectedCash ?? 0);
        return d == 0 ? "مطابق" : d > 0 ? "زيادة" : "عجز";
    }

    private static string DiffClass(LocalShift s)
    {
        var d = (s.CountedCash ?? 0) - (s.ExpectedCash ?? 0);
        // Uses the same sign rule as DiffLabel, mapped to CSS classes, so the two must change
        // together.
        return d == 0 ? "good" : d > 0 ? "warn" : "bad";
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "overlay side");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "sheet wide");
        // Stops clicks inside the sheet from bubbling up to the overlay, which would otherwise
        // close the panel.
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dialog-head");
        b.OpenElement(8, "h2");
        b.AddContent(9, _result is null ? "الوردية" : "تم إقفال الوردية");
        b.CloseElement();
        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "x");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddContent(13, "✕");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "sales-body");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "dialog-body");
        // A closed result takes priority over the live shift, and the empty message appears only
        // when neither exists.
        if (_result is { } result) RenderClosed(b, result.shift);
        else if (S.Shift is { } shift) RenderOpen(b, shift);
        else b.AddMarkupContent(18, "<div class=\"empty\">ما فيه وردية مفتوحة</div>");
        b.CloseElement();

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "receipt-view");
        if (_png is not null)
        {
            b.OpenElement(21, "img");
            b.AddAttribute(22, "class", "receipt-img");
            b.AddAttribute(23, "src", _png);
            b.AddAttribute(24, "alt", "التقرير");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(25, "<div class=\"empty muted\">تقرير X يعرض ملخص الوردية بدون إقفال</div>");
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderClosed(RenderTreeBuilder b, LocalShift s)
    {
        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "shift-cards");
        // Uses the amounts stored on the returned LocalShift rather than the live ShiftTotals.
        Card(b, null, "muted tiny", "المتوقع", PosSession.Money(s.ExpectedCash ?? 0));
        Card(b, null, "muted tiny", "المعدود", PosSession.Money(s.CountedCash ?? 0));
        // The value is always the absolute difference; the direction is carried only by the label
        // and the class.
        Card(b, DiffClass(s), "tiny", DiffLabel(s), PosSession.Money(Math.Abs((s.CountedCash ?? 0) - (s.ExpectedCash ?? 0))));
        b.CloseElement();

        b.OpenElement(32, "p");
        b.AddAttribute(33, "class", "muted");
        b.AddContent(34, "انطبع تقرير Z"
            + (S.Print.Configured ? "" : " (ما فيه طابعة، الصورة جنبك)")
            + ". يرتفع للوحة التحكم تلقائيًا، وتشوفه في «الكاشير ← الورديات».");
        b.CloseElement();

        b.OpenElement(35, "button");
        b.AddAttribute(36, "class", "btn primary lg block");
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Done));
        b.AddContent(38, "تم، اقفل الشاشة");
        b.CloseElement();
    }

    private void RenderOpen(RenderTreeBuilder b, LocalShift shift)
    {
        // The expected drawer amount comes from ShiftTotals.Expected; the hint further down
        // describes it as opening cash plus cash sales, less cash refunds when there are any.
        var totals = S.ShiftTotals;
        var expected = totals.Expected(shift.OpeningCash);

        b.OpenElement(40, "dl");
        b.AddAttribute(41, "class", "kv");
        b.AddMarkupContent(42, "<dt>فُتحت</dt>");
        b.OpenElement(43, "dd");
        b.AddContent(44, ReceiptBuilder.LocalTime(shift.OpenedAt));
        b.AddContent(45, " · ");
        b.AddContent(46, shift.OpenedByName);
        b.CloseElement();
        b.AddMarkupContent(47, "<dt>البداية</dt>");
        b.OpenElement(48, "dd");
        b.AddAttribute(49, "class", "ltr-num");
        b.AddContent(50, PosSession.Money(shift.OpeningCash));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(51, "div");
        b.AddAttribute(52, "class", "shift-cards");
        Card(b, null, "muted tiny", $"المبيعات ({totals.Count})", PosSession.Money(totals.Total));
        Card(b, null, "muted tiny", $"نقدي ({totals.CashCount})", PosSession.Money(totals.Cash));
        Card(b, null, "muted tiny", $"شبكة ({totals.CardCount})", PosSession.Money(totals.Card));
        b.CloseElement();

        // The second row of cards appears only when there is at least one split, discount or
        // refund.
        if (totals.SplitCount > 0 || totals.RefundCount > 0 || totals.DiscountCount > 0)
        {
            b.OpenElement(53, "div");
            b.AddAttribute(54, "class", "shift-cards");
            if (totals.SplitCount > 0)
                Card(b, null, "muted tiny", "مقسّم نقد وشبكة", totals.SplitCount.ToString(), num: false);
            if (totals.DiscountCount > 0)
                Card(b, null, "muted tiny", $"الخصومات ({totals.DiscountCount})", PosSession.Money(totals.Discounts));
            // Refunds are formatted with a fixed "0.00" pattern and a leading minus sign instead
            // of PosSession.Money.
            if (totals.RefundCount > 0)
                Card(b, "bad", "muted tiny",
                    $"المرتجع ({totals.RefundCount})"
                        + (totals.CashRefunds > 0 ? " · نقدًا " + totals.CashRefunds.ToString("0.00", CultureInfo.InvariantCulture) : ""),
                    "-" + totals.Refunds.ToString("0.00", CultureInfo.InvariantCulture));
            b.CloseElement();
        }

        b.OpenElement(55, "p");
        b.AddAttribute(56, "class", "muted tiny");
        b.AddContent(57, "المتوقع في الدرج: ");
        b.OpenElement(58, "b");
        b.AddAttribute(59, "class", "ltr-num");
        b.AddContent(60, PosSession.Money(expected));
        b.CloseElement();
        b.AddContent(61, " (البداية + النقدي" + (totals.CashRefunds > 0 ? " − المرتجع نقدًا" : "") + ")");
        b.CloseElement();

        b.AddMarkupContent(62, "<h3 class=\"mt\">إقفال الوردية</h3>");
        b.AddMarkupContent(63, "<p class=\"muted tiny\">عدّ النقد في الدرج واكتبه بالأرقام تحت. البرنامج يحسب الفرق ويطبع تقرير Z.</p>");

        b.OpenElement(64, "label");
        b.AddAttribute(65, "class", "field");
        b.AddMarkupContent(66, "<span>النقد المعدود</span>");
        b.OpenElement(67, "input");
        b.AddAttribute(68, "class", "input lg ltr");
        b.AddAttribute(69, "inputmode", "decimal");
        b.AddAttribute(70, "placeholder", "0.00");
        b.AddAttribute(71, "value", BindConverter.FormatValue(_counted));
        // Binding on oninput updates _counted on every keystroke, so the difference line below
        // stays live; the note binds on onchange and updates only when the field is committed.
        b.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _counted = v, _counted));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        // The NumPad writes into the same _counted field as the text box, so either one can be
        // used to enter the amount.
        b.OpenComponent<NumPad>(73);
        b.AddComponentParameter(74, "Value", _counted);
        b.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _counted = v));
        b.CloseComponent();

        if (Counted is { } counted)
        {
            // Example: expected 500 with 470 typed gives diff −30, which adds the "short" class
            // and shows 30 under the shortage label.
            var diff = counted - expected;
            b.OpenElement(76, "div");
            b.AddAttribute(77, "class", "change " + (diff < 0 ? "short" : ""));
            b.OpenElement(78, "span");
            b.AddContent(79, diff == 0 ? "مطابق" : diff > 0 ? "زيادة" : "عجز");
            b.CloseElement();
            b.OpenElement(80, "span");
            b.AddAttribute(81, "class", "ltr-num");
            b.AddContent(82, PosSession.Money(Math.Abs(diff)));
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(83, "label");
        b.AddAttribute(84, "class", "field");
        b.AddMarkupContent(85, "<span>ملاحظة (اختياري)</span>");
        b.OpenElement(86, "input");
        b.AddAttribute(87, "class", "input");
        b.AddAttribute(88, "maxlength", "300");
        b.AddAttribute(89, "value", BindConverter.FormatValue(_note));
        b.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _note = v, _note));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(91, "div");
        b.AddAttribute(92, "class", "btn-row");
        b.OpenElement(93, "button");
        b.AddAttribute(94, "class", "btn primary lg");
        b.AddAttribute(95, "disabled", Counted is null);
        b.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseShift));
        b.AddContent(97, "أقفل الوردية واطبع Z");
        b.CloseElement();
        b.OpenElement(98, "button");
        b.AddAttribute(99, "class", "btn lg");
        b.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintX));
        b.AddContent(101, "تقرير X");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Every call reuses sequence numbers 200 to 207; this is consistent because each call emits
    /// the same element structure. Passing num false drops the ltr-num class, which the split-count
    /// card uses for its plain count.
    /// </summary>
    private static void Card(RenderTreeBuilder b, string? cls, string labelClass, string label, string value, bool num = true)
    {
        b.OpenElement(200, "div");
        if (cls is not null) b.AddAttribute(201, "class", cls);
        b.OpenElement(202, "span");
        b.AddAttribute(203, "class", labelClass);
        b.AddContent(204, label);
        b.CloseElement();
        b.OpenElement(205, "b");
        if (num) b.AddAttribute(206, "class", "ltr-num");
        b.AddContent(207, value);
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>فتح الوردية بمبلغ البداية في الدرج — تظهر ما دام ما فيه وردية مفتوحة.</summary>
public class OpenShiftDialog : PosComponent
{
    /// <summary>
    /// Opening-cash text from the input and the NumPad.
    /// </summary>
    private string _cash = "";

    /// <summary>
    /// Empty text counts as 0, so a shift can be opened with an empty drawer without typing
    /// anything; negative or unparsable text gives null, which disables the button.
    /// </summary>
    private decimal? Cash => _cash.Length == 0 ? 0 :
        decimal.TryParse(_cash, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : null;

    private void Open()
    {
        if (Cash is { } c) S.OpenShift(c);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "overlay");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "dialog narrow-dialog");

        b.AddMarkupContent(4, "<div class=\"dialog-head\"><h2>فتح الوردية</h2></div>");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "dialog-body");
        b.AddMarkupContent(7, "<p class=\"muted\">عدّ النقد اللي في الدرج الحين واكتبه. هذا مبلغ البداية اللي ينحسب عليه المتوقع عند الإقفال.</p>");
        b.OpenElement(8, "label");
        b.AddAttribute(9, "class", "field");
        b.AddMarkupContent(10, "<span>مبلغ البداية</span>");
        b.OpenElement(11, "input");
        b.AddAttribute(12, "class", "input lg ltr");
        b.AddAttribute(13, "inputmode", "decimal");
        b.AddAttribute(14, "placeholder", "0.00");
        b.AddAttribute(15, "value", BindConverter.FormatValue(_cash));
        // Falling back to "" keeps _cash non-null, which Cash needs because it reads _cash.Length.
        b.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _cash = v ?? "", _cash));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.OpenComponent<NumPad>(17);
        b.AddComponentParameter(18, "Value", _cash);
        b.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _cash = v));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "dialog-foot");
        b.OpenElement(22, "button");
        b.AddAttribute(23, "class", "btn primary lg block");
        b.AddAttribute(24, "disabled", Cash is null);
        b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        b.AddContent(26, "افتح الوردية");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }
}
