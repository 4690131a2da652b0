/*
 * Renders a kitchen display of open tickets read from S, where tapping a ticket bumps it and a
 * header button recalls one of the recent done tickets. Load fills the open and done lists. It
 * runs at initialization, on every session change, and from a 15-second timer whose callback goes
 * through InvokeAsync to reach the renderer. _lastCount keeps the previous open count between
 * loads, so a growing list plays one JS beep. BuildRenderTree draws a header, then either a status
 * message or a grid of tickets coloured by age, and Dispose stops the timer.
 */
using System.Globalization;
using Evvano.Pos.Offline;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Evvano.Pos.Ui.Components;

/// <summary>Kitchen Display. Shows every open order (from the cashiers and from accepted
/// preorders) until the cook taps it done; the last few done tickets can be recalled. The clock
/// shows Saudi wall time like the receipts. A ticket is flagged at 8 minutes and again at 15 so a
/// forgotten order is visible from across the kitchen.</summary>
[Route("/kitchen")]
public class KitchenScreen : PosComponent
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    private List<KitchenTicket> _open = [];
    private List<KitchenTicket> _done = [];
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Starting at -1 makes the first Load only record a baseline without beeping; opening with 4
    /// tickets stores 4, and a later load that sees 5 beeps once.
    /// </summary>
    private int _lastCount = -1;

    /// <summary>
    /// Adds SaudiOffset to UTC and formats with the invariant culture; it is only read during a
    /// render, so the clock moves with the timer refreshes and other re-renders.
    /// </summary>
    private string Clock => (DateTime.UtcNow + Evvano.Pos.Offline.ReceiptBuilder.SaudiOffset)
        .ToString("HH:mm", CultureInfo.InvariantCulture);

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Load();
        // the screen re-reads every 15 seconds, not only on tap — a preorder the cashier just
        // accepted must pop up here
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(() => { Load(); StateHasChanged(); }), null, 15000, 15000);
    }
    protected override void OnSessionChanged() => _ = InvokeAsync(() => { Load(); StateHasChanged(); });
    private void Load()
    {
        _open = S.KitchenOpen();
        _done = S.KitchenDone();
        // Only growth beeps, so a drop after a bump stays silent, and one bump plus one new ticket
        // in the same window leaves the count unchanged with no beep. The beep is fire-and-forget,
        // and any JS failure is swallowed so loading still finishes.
        if (_lastCount >= 0 && _open.Count > _lastCount) _ = InvokeAsync(async () =>
        {
            // a cashier or a preorder just added a ticket — announce it once
            try { await JS.InvokeVoidAsync("gkBeep", 2); } catch { }
        });
        _lastCount = _open.Count;
    }

    private static string Short(string code)
    {
        // Keeps the integer after the last dash without leading zeros, so "ORD-0042" shows as
        // "42"; a code with no dash or a non-numeric tail is returned as is.
        var i = code.LastIndexOf('-');
        return i >= 0 && int.TryParse(code[(i + 1)..], out var n) ? n.ToString(CultureInfo.InvariantCulture) : code;
    }

    /// <summary>
    /// Returns the CSS modifier for a ticket's age: 7 minutes gives "", 8 through 14 give "warn",
    /// and 15 or more give "late".
    /// </summary>
    private static string Age(int mins) => mins >= 15 ? "late" : mins >= 8 ? "warn" : "";

    /// <summary>
    /// The timer is disposed before the base disposal so no further refresh is scheduled.
    /// </summary>
    public override void Dispose() { _timer?.Dispose(); base.Dispose(); }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "kds");
        b.AddAttribute(2, "dir", "rtl");
        b.AddAttribute(3, "lang", "ar");

        // top bar: brand, open count, recall of recently done, clock
        b.OpenElement(4, "header");
        b.AddAttribute(5, "class", "kds-top");

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "brand");
        b.AddMarkupContent(8, "<span class=\"logo-mark sm\">ق</span>");
        b.OpenElement(9, "div");
        b.AddMarkupContent(10, "<div class=\"cafe-name\">شاشة المطبخ</div>");
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "tiny kds-dim");
        b.AddContent(13, S.Device?.Cafe.Name);
        b.AddContent(14, " · ");
        b.AddContent(15, S.Device?.Branch.Name);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "kds-count");
        b.AddContent(18, _open.Count);
        b.AddContent(19, " ");
        b.AddMarkupContent(20, "<span class=\"tiny kds-dim\">طلب</span>");
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "kds-done");
        // Shows at most five recall buttons in the order KitchenDone returns. Each lambda captures
        // its own iteration's ticket, so every button recalls its own ticket.
        foreach (var t in _done.Take(5))
        {
            b.OpenElement(23, "button");
            b.AddAttribute(24, "class", "kds-recall");
            b.AddAttribute(25, "title", "رجّعه للشاشة");
            b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => S.Recall(t)));
            b.AddContent(27, "↺ ");
            b.AddContent(28, Short(t.Code));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "kds-clock ltr-num");
        b.AddContent(31, Clock);
        b.CloseElement();

        b.CloseElement();

        var stage = S.Stage;
        // A default, offline or unpaired stage shows only the setup hint, whatever tickets are
        // loaded.
        if (stage == default || stage == PosStage.Offline || stage == PosStage.Pair)
        {
            b.AddMarkupContent(32, "<div class=\"center-screen kds-dim\">شغّل البرنامج واربط الجهاز من الشاشة الرئيسية</div>");
        }
        else if (!S.Kitchen.Enabled && _open.Count == 0)
        {
            b.AddMarkupContent(33, "<div class=\"center-screen kds-dim\">فعّل «إرسال الطلبات للمطبخ» من إعدادات الكاشير، والطلبات المسبقة المقبولة تظهر هنا تلقائيًا</div>");
        }
        else if (_open.Count == 0)
        {
            b.AddMarkupContent(34, "<div class=\"center-screen kds-dim\"><div class=\"big-icon\">☕</div>ما فيه طلبات الحين</div>");
        }
        else
        {
            b.OpenElement(35, "div");
            b.AddAttribute(36, "class", "kds-grid");
            foreach (var t in _open)
            {
                // Whole minutes, truncated, against UtcNow, so CreatedAt is treated as UTC; 8 min
                // 59 s counts as 8 and gets "warn".
                var mins = (int)(DateTime.UtcNow - t.CreatedAt).TotalMinutes;
                b.OpenElement(37, "button");
                b.AddAttribute(38, "class", "ticket " + Age(mins));
                b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => S.Bump(t)));
                // Keying by Ref lets the diff keep each ticket's element matched to its ticket
                // when others are bumped or added above it.
                b.SetKey(t.Ref);

                b.OpenElement(40, "div");
                b.AddAttribute(41, "class", "ticket-head");
                b.OpenElement(42, "span");
                b.AddAttribute(43, "class", "ticket-code");
                b.AddContent(44, Short(t.Code));
                b.CloseElement();
                b.OpenElement(45, "span");
                b.AddAttribute(46, "class", "ticket-kind");
                b.AddContent(47, t.IsPreorder ? "مسبق" : "كاشير");
                b.CloseElement();
                b.OpenElement(48, "span");
                b.AddAttribute(49, "class", "ticket-age ltr-num");
                b.AddContent(50, mins);
                b.AddContent(51, " د");
                b.CloseElement();
                b.CloseElement();

                // The sub-line appears when either field is set; a null Customer adds no text,
                // leaving just the pickup span.
                if (t.Customer != null || t.PickupAt != null)
                {
                    b.OpenElement(52, "div");
                    b.AddAttribute(53, "class", "ticket-sub");
                    b.AddContent(54, t.Customer);
                    if (t.PickupAt != null)
                    {
                        b.OpenElement(55, "span");
                        b.AddContent(56, "· يوصل ");
                        b.AddContent(57, t.PickupAt);
                        b.CloseElement();
                    }
                    b.CloseElement();
                }

                b.OpenElement(58, "ul");
                foreach (var item in t.Items)
                {
                    b.OpenElement(59, "li");
                    b.OpenElement(60, "b");
                    b.AddAttribute(61, "class", "ltr-num");
                    b.AddContent(62, item.Qty);
                    b.AddContent(63, "×");
                    b.CloseElement();
                    b.AddContent(64, " ");
                    b.AddContent(65, item.Name);
                    // The options line is emitted only when Options is non-null.
                    if (item.Options != null)
                    {
                        b.OpenElement(66, "div");
                        b.AddAttribute(67, "class", "ticket-opt");
                        b.AddContent(68, item.Options);
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();

                // Null, empty or whitespace-only notes are skipped, so no empty note box is drawn.
                if (!string.IsNullOrWhiteSpace(t.Note))
                {
                    b.OpenElement(69, "div");
                    b.AddAttribute(70, "class", "ticket-note");
                    b.AddContent(71, "📝 ");
                    b.AddContent(72, t.Note);
                    b.CloseElement();
                }

                // The whole ticket is one button, so a tap anywhere on it, not just on this
                // footer, calls Bump.
                b.AddMarkupContent(73, "<div class=\"ticket-foot\">اضغط إذا خلص</div>");
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.CloseElement();
    }
}
