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
    [Parameter] [EditorRequired] public string[] Options { get; set; } = [];
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "chips mt");
        string[] array = Options;
        for (int i = 0; i < array.Length; i++)
        {
            string r = array[i];
            __builder.OpenElement(2, "button");
            __builder.AddAttribute(3, "type", "button");
            __builder.AddAttribute(4, "class", "chip " + ((Value == r) ? "on" : ""));
            __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => ValueChanged.InvokeAsync((Value == r) ? null : r)));
            __builder.AddContent(6, r);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

/// <summary>بيعات جهازك لهذا اليوم، مع مرتجعاتها وإعادة طباعة إيصال أي بيعة.</summary>
public class SalesPanel : PosComponent
{
    [Parameter] public EventCallback OnClose { get; set; }
    List<LocalSale> _sales = [];
    Dictionary<string, LocalVoid> _voidMap = [];
    List<LocalVoid> _voids = [];
    LocalSale? _open;
    LocalSale? _voiding;
    bool _showCredit;
    string? _png;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Load();
        var last = _sales.FirstOrDefault(x => x.InvoiceNo == S.LastReceipt?.Code) ?? _sales.FirstOrDefault();
        if (last is not null) Show(last);
    }

    protected override void OnSessionChanged()
    {
        Load();
        if (_open is not null) _open = _sales.FirstOrDefault(x => x.ClientRef == _open.ClientRef) ?? _open;
        base.OnSessionChanged();
    }

    LocalVoid? VoidOf(LocalSale s) => _voidMap.GetValueOrDefault(s.ClientRef);

    void Load()
    {
        _sales = S.TodaySales();
        _voids = S.TodayVoids();
        _voidMap = _voids.ToDictionary(v => v.ClientRef);
        foreach (var s in _sales)
        {
            if (_voidMap.ContainsKey(s.ClientRef)) continue;
            var v = S.VoidOf(s.ClientRef);
            if (v is not null) _voidMap[s.ClientRef] = v;
        }
    }

    void Show(LocalSale s, bool credit = false)
    {
        _open = s;
        var v = VoidOf(s);
        _showCredit = credit && v is not null;
        _png = "data:image/png;base64," + Convert.ToBase64String(S.Print.Preview(_showCredit ? v!.Receipt : s.Receipt));
    }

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
        var receipt = _showCredit && VoidOf(_open) is { } credit ? credit.Receipt : _open.Receipt;
        if (await S.PrintReceipt(receipt))
            S.Say("تمت إعادة الطباعة");
    }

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

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "overlay side");
        __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "sheet wide");
        __builder.AddEventStopPropagationAttribute(5, "onclick", true);

        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "dialog-head");
        __builder.AddMarkupContent(8, "<h2>مبيعات اليوم من هذا الجهاز</h2>\n");
        __builder.OpenElement(9, "button");
        __builder.AddAttribute(10, "class", "x");
        __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        __builder.AddMarkupContent(12, "✕");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n");

        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "sales-body");

        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "sales-list");

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "sales-sum");
        __builder.OpenElement(20, "div");
        __builder.AddMarkupContent(21, "<span class=\"muted tiny\">عدد البيعات</span>");
        __builder.OpenElement(22, "b");
        __builder.AddContent(23, _sales.Count);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n");
        __builder.OpenElement(25, "div");
        __builder.AddMarkupContent(26, "<span class=\"muted tiny\">نقدي</span>");
        __builder.OpenElement(27, "b");
        __builder.AddAttribute(28, "class", "ltr-num");
        __builder.AddContent(29, PosSession.Money(_sales.Sum(x => x.CashAmount)));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n");
        __builder.OpenElement(31, "div");
        __builder.AddMarkupContent(32, "<span class=\"muted tiny\">شبكة</span>");
        __builder.OpenElement(33, "b");
        __builder.AddAttribute(34, "class", "ltr-num");
        __builder.AddContent(35, PosSession.Money(_sales.Sum(x => x.CardAmount)));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        if (_voids.Count > 0)
        {
            var voidTotal = _voids.Sum(v => v.Total);
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "sales-sum");
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "bad");
            __builder.OpenElement(40, "span");
            __builder.AddAttribute(41, "class", "muted tiny");
            __builder.AddMarkupContent(42, "المرتجع (");
            __builder.AddContent(43, _voids.Count);
            __builder.AddContent(44, ")");
            __builder.CloseElement();
            __builder.OpenElement(45, "b");
            __builder.AddAttribute(46, "class", "ltr-num");
            __builder.AddContent(47, "-");
            __builder.AddContent(48, voidTotal.ToString("0.00", CultureInfo.InvariantCulture));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(49, "\n");
            __builder.OpenElement(50, "div");
            __builder.AddMarkupContent(51, "<span class=\"muted tiny\">الصافي</span>");
            __builder.OpenElement(52, "b");
            __builder.AddAttribute(53, "class", "ltr-num");
            __builder.AddContent(54, PosSession.Money(_sales.Sum(x => x.Total) - voidTotal));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_sales.Count == 0)
            __builder.AddMarkupContent(55, "<div class=\"empty\">ما فيه مبيعات اليوم</div>");

        foreach (var s in _sales)
        {
            __builder.OpenElement(56, "button");
            __builder.AddAttribute(57, "class", "sale-row " + ((_open?.ClientRef == s.ClientRef) ? "on" : ""));
            __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(s)));
            __builder.OpenElement(59, "span");
            __builder.AddAttribute(60, "class", "code");
            __builder.AddContent(61, s.InvoiceNo);
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\n");
            __builder.OpenElement(63, "span");
            __builder.AddAttribute(64, "class", "muted");
            __builder.AddContent(65, ReceiptBuilder.LocalTime(s.SoldAt).Substring(11));
            __builder.CloseElement();
            if (VoidOf(s) is not null)
            {
                __builder.AddMarkupContent(66, "<span class=\"badge red\">مرتجعة</span>");
            }
            else
            {
                var (color, label) = s.Method switch
                {
                    "cash" => ("green", "نقدي"),
                    "split" => ("amber", "مقسّم"),
                    _ => ("blue", "شبكة"),
                };
                __builder.OpenElement(67, "span");
                __builder.AddAttribute(68, "class", "badge " + color);
                __builder.AddContent(69, label);
                __builder.CloseElement();
            }
            __builder.OpenElement(70, "span");
            __builder.AddAttribute(71, "class", "sync-dot " + StatusClass(s.Status));
            __builder.AddAttribute(72, "title", StatusText(s));
            __builder.CloseElement();
            __builder.AddMarkupContent(73, "\n");
            __builder.OpenElement(74, "span");
            __builder.AddAttribute(75, "class", "ltr-num");
            __builder.AddContent(76, PosSession.Money(s.Total));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\n");

        __builder.OpenElement(78, "div");
        __builder.AddAttribute(79, "class", "receipt-view");
        if (_open is null)
        {
            __builder.AddMarkupContent(80, "<div class=\"empty muted\">اختر بيعة لعرض الإيصال</div>");
        }
        else
        {
            var voided = VoidOf(_open);
            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "sync-note " + StatusClass(_open.Status));
            __builder.AddContent(83, StatusText(_open));
            __builder.CloseElement();
            if (voided is not null)
            {
                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "seg");
                __builder.OpenElement(86, "button");
                __builder.AddAttribute(87, "type", "button");
                __builder.AddAttribute(88, "class", _showCredit ? "" : "on");
                __builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(_open)));
                __builder.AddMarkupContent(90, "الفاتورة");
                __builder.CloseElement();
                __builder.AddMarkupContent(91, "\n");
                __builder.OpenElement(92, "button");
                __builder.AddAttribute(93, "type", "button");
                __builder.AddAttribute(94, "class", _showCredit ? "on" : "");
                __builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(_open, credit: true)));
                __builder.AddMarkupContent(96, "الإشعار الدائن");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(97, "\n");
                __builder.OpenElement(98, "div");
                __builder.AddAttribute(99, "class", "sync-note " + StatusClass(voided.Status));
                __builder.AddContent(100, VoidText(voided));
                __builder.CloseElement();
            }
            __builder.OpenElement(101, "img");
            __builder.AddAttribute(102, "class", "receipt-img");
            __builder.AddAttribute(103, "src", _png);
            __builder.AddAttribute(104, "alt", "الإيصال");
            __builder.CloseElement();
            __builder.AddMarkupContent(105, "\n");
            __builder.OpenElement(106, "button");
            __builder.AddAttribute(107, "class", "btn primary block");
            __builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reprint));
            __builder.AddMarkupContent(109, "🖨 إعادة طباعة ");
            __builder.AddContent(110, _showCredit ? "الإشعار" : "");
            __builder.CloseElement();
            if (!S.Print.Configured)
                __builder.AddMarkupContent(111, "<p class=\"muted tiny center\">ما فيه طابعة محددة. اخترها من الإعدادات</p>");
            if (voided is null && !_open.Receipt.IsCredit)
            {
                __builder.OpenElement(112, "button");
                __builder.AddAttribute(113, "class", "btn danger-ghost block");
                __builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _voiding = _open; }));
                __builder.AddMarkupContent(115, "↩ إرجاع الفاتورة");
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        if (_voiding is not null)
        {
            __builder.OpenComponent<VoidDialog>(116);
            __builder.AddComponentParameter(117, "Sale", _voiding);
            __builder.AddComponentParameter(118, "OnClose", EventCallback.Factory.Create(this, () => { _voiding = null; }));
            __builder.AddComponentParameter(119, "OnDone", EventCallback.Factory.Create<LocalVoid>(this, Voided));
            __builder.CloseComponent();
        }
    }
}
