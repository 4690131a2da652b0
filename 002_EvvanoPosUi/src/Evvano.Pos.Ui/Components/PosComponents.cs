/*
 * Builds two Blazor components with hand-written render trees. Reasons is a chip picker that holds
 * a single selected value through a Value/ValueChanged pair. SalesPanel lists the sales returned
 * by S.TodaySales together with the voids from S.TodayVoids, and keeps a map from each sale's
 * ClientRef to its void. That map drives the row badges, the choice between the invoice and
 * credit-note previews, and whether a return can be started. Choosing a row renders the receipt
 * preview as a PNG data URI, and reprint prints whichever receipt is shown. A finished return from
 * VoidDialog reloads the data and switches the view to the credit note.
 */
using System.Globalization;
using Evvano.Pos.Api;
using Evvano.Pos.Offline;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>أسباب الإرجاع السريعة.</summary>
public class Reasons : ComponentBase
{
    /// <summary>
    /// An empty array renders an empty chip container, with no buttons.
    /// </summary>
    [Parameter] [EditorRequired] public string[] Options { get; set; } = [];
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chips mt");
        foreach (var r in Options)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            // The chip whose text equals Value gets the "on" class; otherwise the class string
            // keeps a trailing space, which the browser ignores.
            builder.AddAttribute(4, "class", "chip " + ((Value == r) ? "on" : ""));
            // Clicking the selected chip sends null, which clears the choice, and any other chip
            // sends its own text. The component never sets Value itself, so the highlight only
            // changes once the parent passes the new value back in.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => ValueChanged.InvokeAsync((Value == r) ? null : r)));
            builder.AddContent(6, r);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>بيعات جهازك لهذا اليوم، مع مرتجعاتها وإعادة طباعة إيصال أي بيعة.</summary>
public class SalesPanel : PosComponent
{
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// These fields are refilled by Load; _voidMap also holds voids found per sale that are not in
    /// _voids.
    /// </summary>
    List<LocalSale> _sales = [];
    Dictionary<string, LocalVoid> _voidMap = [];
    List<LocalVoid> _voids = [];
    /// <summary>
    /// _open is the sale whose receipt is shown, and _voiding is the sale passed to VoidDialog
    /// while that dialog is shown.
    /// </summary>
    LocalSale? _open;
    LocalSale? _voiding;
    /// <summary>
    /// _png holds the data URI of the preview that is currently shown, and _showCredit records
    /// whether that preview is the credit note rather than the invoice.
    /// </summary>
    bool _showCredit;
    string? _png;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Load();
        // The panel opens on the sale whose InvoiceNo matches the last receipt's Code, or else on
        // the first listed sale; with no sales nothing is shown.
        var last = _sales.FirstOrDefault(x => x.InvoiceNo == S.LastReceipt?.Code) ?? _sales.FirstOrDefault();
        if (last is not null) Show(last);
    }

    protected override void OnSessionChanged()
    {
        Load();
        // After a reload, _open is pointed at the fresh instance with the same ClientRef so that
        // status and void changes appear. If that sale is no longer listed, the old object is
        // kept.
        if (_open is not null) _open = _sales.FirstOrDefault(x => x.ClientRef == _open.ClientRef) ?? _open;
        base.OnSessionChanged();
    }

    LocalVoid? VoidOf(LocalSale s) => _voidMap.GetValueOrDefault(s.ClientRef);

    /// <summary>
    /// Load must run before VoidOf, the totals or the rows are used, because all of them read the
    /// lists and the map it fills.
    /// </summary>
    void Load()
    {
        _sales = S.TodaySales();
        _voids = S.TodayVoids();
        // ToDictionary throws ArgumentException if two of the day's voids share a ClientRef.
        _voidMap = _voids.ToDictionary(v => v.ClientRef);
        foreach (var s in _sales)
        {
            if (_voidMap.ContainsKey(s.ClientRef)) continue;
            // A sale whose void is not in the day's void list gets it from S.VoidOf, so its badge
            // and credit-note toggle still appear. That void is not counted in the return total,
            // which sums _voids only.
            var v = S.VoidOf(s.ClientRef);
            if (v is not null) _voidMap[s.ClientRef] = v;
        }
    }

    void Show(LocalSale s, bool credit = false)
    {
        _open = s;
        var v = VoidOf(s);
        // A credit request for a sale with no void falls back to the invoice view, so _showCredit
        // is true only when a void exists.
        _showCredit = credit && v is not null;
        // Only the receipt's preview bytes are encoded; the data URI prefix labels them PNG. For
        // example, a void that exists with credit set to true previews v.Receipt.
        _png = "data:image/png;base64," + Convert.ToBase64String(S.Print.Preview(_showCredit ? v!.Receipt : s.Receipt));
    }

    /// <summary>
    /// The dialog is closed first, and the data is then reloaded so the new void is in the map.
    /// Only then can Show with credit set to true pick the credit note; without the reload it would
    /// fall back to the invoice.
    /// </summary>
    void Voided(LocalVoid v)
    {
        _voiding = null;
        Load();
        if (_open is not null) Show(_open, credit: true);
    }

    async Task Reprint()
    {
        if (_open is null) return;
        if (!S.Print.Configured) { S.Say("ما فيه طابعة محددة. اخترها من الإعدادات", NoticeKind.Warn); return; }
        // The void is looked up again rather than trusted from _showCredit alone, so the invoice
        // is printed if no void is found.
        var receipt = _showCredit && VoidOf(_open) is { } credit ? credit.Receipt : _open.Receipt;
        // The success notice appears only when PrintReceipt returns true.
        if (await S.PrintReceipt(receipt))
            S.Say("تمت إعادة الطباعة");
    }

    /// <summary>
    /// Any status other than Synced or Rejected, here and in StatusClass and StatusText, is treated
    /// as waiting to upload.
    /// </summary>
    static string VoidText(LocalVoid v) => v.Status switch
    {
        SaleSync.Synced => $"مرتجعة بإشعار {v.CreditNo} ({v.Payload.Reason})، ووصل المرتجع للوحة التحكم",
        SaleSync.Rejected => $"المرتجع {v.CreditNo} رفضه السيرفر: {v.Error}",
        _ => $"مرتجعة بإشعار {v.CreditNo} ({v.Payload.Reason})، بانتظار الرفع",
    };

    static string StatusClass(SaleSync s) => s switch { SaleSync.Synced => "ok", SaleSync.Rejected => "bad", _ => "wait" };
    static string StatusText(LocalSale s) => s.Status switch
    {
        SaleSync.Synced => "وصلت للوحة التحكم",
        SaleSync.Rejected => $"رفضها السيرفر: {s.Error}",
        _ => "بانتظار الرفع (تنرفع تلقائيًا لما يرجع النت)",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "overlay side");
        // A click on the overlay backdrop calls OnClose.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sheet wide");
        // Stopping propagation keeps clicks inside the sheet from reaching the overlay and closing
        // the panel.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dialog-head");
        builder.AddMarkupContent(8, "<h2>مبيعات اليوم من هذا الجهاز</h2>\n");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "x");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(12, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sales-body");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sales-list");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sales-sum");
        builder.OpenElement(20, "div");
        builder.AddMarkupContent(21, "<span class=\"muted tiny\">عدد البيعات</span>");
        builder.OpenElement(22, "b");
        // The count and the cash and card sums cover every listed sale, including sales that were
        // returned.
        builder.AddContent(23, _sales.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "div");
        builder.AddMarkupContent(26, "<span class=\"muted tiny\">نقدي</span>");
        builder.OpenElement(27, "b");
        builder.AddAttribute(28, "class", "ltr-num");
        builder.AddContent(29, PosSession.Money(_sales.Sum(x => x.CashAmount)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");
        builder.OpenElement(31, "div");
        builder.AddMarkupContent(32, "<span class=\"muted tiny\">شبكة</span>");
        builder.OpenElement(33, "b");
        builder.AddAttribute(34, "class", "ltr-num");
        builder.AddContent(35, PosSession.Money(_sales.Sum(x => x.CardAmount)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The return block appears only when the day's void list is non-empty.
        if (_voids.Count > 0)
        {
            var voidTotal = _voids.Sum(v => v.Total);
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "sales-sum");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "bad");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "muted tiny");
            builder.AddMarkupContent(42, "المرتجع (");
            builder.AddContent(43, _voids.Count);
            builder.AddContent(44, ")");
            builder.CloseElement();
            builder.OpenElement(45, "b");
            builder.AddAttribute(46, "class", "ltr-num");
            builder.AddContent(47, "-");
            // The return total is shown with a literal minus and InvariantCulture "0.00" instead
            // of PosSession.Money; for example, 50 appears as "-50.00".
            builder.AddContent(48, voidTotal.ToString("0.00", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "div");
            builder.AddMarkupContent(51, "<span class=\"muted tiny\">الصافي</span>");
            builder.OpenElement(52, "b");
            builder.AddAttribute(53, "class", "ltr-num");
            // Net equals all sale totals minus the day's void totals. For example, sales of 100
            // and 50 with a 50 return give 100.
            builder.AddContent(54, PosSession.Money(_sales.Sum(x => x.Total) - voidTotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_sales.Count == 0)
            builder.AddMarkupContent(55, "<div class=\"empty\">ما فيه مبيعات اليوم</div>");

        foreach (var s in _sales)
        {
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "sale-row " + ((_open?.ClientRef == s.ClientRef) ? "on" : ""));
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(s)));
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "code");
            builder.AddContent(61, s.InvoiceNo);
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "muted");
            // Substring(11) keeps what follows the first 11 characters of LocalTime's string, and
            // it throws if that string is shorter than 11 characters.
            builder.AddContent(65, ReceiptBuilder.LocalTime(s.SoldAt).Substring(11));
            builder.CloseElement();
            // A returned sale shows the return badge in place of its payment-method badge.
            if (VoidOf(s) is not null)
            {
                builder.AddMarkupContent(66, "<span class=\"badge red\">مرتجعة</span>");
            }
            else
            {
                // Any method other than "cash" or "split" is labelled as card.
                var (color, label) = s.Method switch
                {
                    "cash" => ("green", "نقدي"),
                    "split" => ("amber", "مقسّم"),
                    _ => ("blue", "شبكة"),
                };
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "badge " + color);
                builder.AddContent(69, label);
                builder.CloseElement();
            }
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "sync-dot " + StatusClass(s.Status));
            builder.AddAttribute(72, "title", StatusText(s));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n");
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "ltr-num");
            builder.AddContent(76, PosSession.Money(s.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "receipt-view");
        if (_open is null)
        {
            builder.AddMarkupContent(80, "<div class=\"empty muted\">اختر بيعة لعرض الإيصال</div>");
        }
        else
        {
            // The void is looked up once here and reused by the toggle, the void status note and
            // the return-button check.
            var voided = VoidOf(_open);
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "sync-note " + StatusClass(_open.Status));
            builder.AddContent(83, StatusText(_open));
            builder.CloseElement();
            if (voided is not null)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "seg");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "type", "button");
                // The two toggle buttons mirror _showCredit and call Show, which rebuilds the
                // preview. They read _open when clicked, not when rendered.
                builder.AddAttribute(88, "class", _showCredit ? "" : "on");
                builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(_open)));
                builder.AddMarkupContent(90, "الفاتورة");
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n");
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "type", "button");
                builder.AddAttribute(94, "class", _showCredit ? "on" : "");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(_open, credit: true)));
                builder.AddMarkupContent(96, "الإشعار الدائن");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n");
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "sync-note " + StatusClass(voided.Status));
                builder.AddContent(100, VoidText(voided));
                builder.CloseElement();
            }
            builder.OpenElement(101, "img");
            builder.AddAttribute(102, "class", "receipt-img");
            builder.AddAttribute(103, "src", _png);
            builder.AddAttribute(104, "alt", "الإيصال");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n");
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "btn primary block");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reprint));
            builder.AddMarkupContent(109, "🖨 إعادة طباعة ");
            builder.AddContent(110, _showCredit ? "الإشعار" : "");
            builder.CloseElement();
            // The reprint button stays active without a printer; Reprint then shows the warning
            // instead of printing.
            if (!S.Print.Configured)
                builder.AddMarkupContent(111, "<p class=\"muted tiny center\">ما فيه طابعة محددة. اخترها من الإعدادات</p>");
            // A return can be started only for a sale with no void whose own receipt is not a
            // credit.
            if (voided is null && !_open.Receipt.IsCredit)
            {
                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "class", "btn danger-ghost block");
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _voiding = _open; }));
                builder.AddMarkupContent(115, "↩ إرجاع الفاتورة");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The dialog is added after the overlay is closed, so it sits beside the panel rather than
        // inside the sheet. Clicks in it therefore never reach the overlay's close handler.
        if (_voiding is not null)
        {
            builder.OpenComponent<VoidDialog>(116);
            builder.AddComponentParameter(117, "Sale", _voiding);
            // Closing the dialog only clears _voiding, while OnDone goes through Voided to reload
            // and show the credit note.
            builder.AddComponentParameter(118, "OnClose", EventCallback.Factory.Create(this, () => { _voiding = null; }));
            builder.AddComponentParameter(119, "OnDone", EventCallback.Factory.Create<LocalVoid>(this, Voided));
            builder.CloseComponent();
        }
    }
}
