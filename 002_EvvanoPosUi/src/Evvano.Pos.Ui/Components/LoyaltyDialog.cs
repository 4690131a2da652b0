/*
 * Builds a modal overlay for attaching a loyalty customer to the current cart and choosing a
 * reward. Which body is drawn depends on C.Member, read afresh on every render. With no member it
 * shows a phone field, an optional name field and a NumPad that edit _phone and _name, and Find
 * passes them to S.FindMember. Once a member is on the cart it shows the member card, reward
 * buttons that call Apply, and actions to remove the member or the reward. Every async handler
 * stores the returned string in _err, which is displayed whenever it is non-null, and closing is
 * left to whoever handles OnClose.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>Link a buyer's mobile to this sale and take the reward.</summary>
public class LoyaltyDialog : PosComponent
{
    /// <summary>
    /// Raised by the backdrop, the ✕ button and the done button; the dialog never hides itself, so
    /// hiding it is up to the handler of this callback.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Shared by the text input and the NumPad, so digits from either source end up in one string;
    /// the text input updates it on every keystroke.
    /// </summary>
    private string _phone = "";
    /// <summary>
    /// Bound on change rather than on input, so it holds the field's value as of its last change
    /// event; Remove resets it to null.
    /// </summary>
    private string? _name;
    /// <summary>
    /// Last message returned by a lookup or reward call; null means that call reported nothing, and
    /// both views render it when set.
    /// </summary>
    private string? _err;

    /// <summary>
    /// Expression-bodied so each access reads S.Cart and its member at that moment; when the cart
    /// gains or loses a member, the next render switches views.
    /// </summary>
    private Evvano.Pos.Sales.Cart C => S.Cart;
    private LoyaltyCustomer? M => C.Member;

    private Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Enter in the phone field runs the same lookup as the search button.
    /// </summary>
    private async Task Enter(KeyboardEventArgs e) { if (e.Key == "Enter") await Find(); }

    private async Task Find() => _err = await S.FindMember(_phone, _name);

    /// <summary>
    /// Called in two shapes: (null, true) from the default redeem button and (reward id, false)
    /// from a listed reward. A confirmation notice is shown only if no error came back and the cart
    /// then reports a reward, and its text ends with the cart's RewardNote.
    /// </summary>
    private async Task Apply(int? id, bool redeem)
    {
        _err = await S.ApplyReward(id, redeem);
        if (_err == null && C.HasReward) S.Say("انطبقت المكافأة: " + C.RewardNote, NoticeKind.Ok);
    }

    /// <summary>
    /// Detaches the member from the cart and resets the lookup inputs, so the next render shows an
    /// empty search form.
    /// </summary>
    private void Remove()
    {
        C.SetMember(null); _phone = ""; _name = null; _err = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "overlay");
        // Clicking the dimmed backdrop closes the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog loyalty-dialog");
        // Stops clicks inside the dialog from bubbling up to the backdrop's onclick, which would
        // otherwise close it on every tap.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dialog-head");
        builder.AddMarkupContent(8, "<h2>عميل الولاء</h2>\r\n            ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "x");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(12, "✕");
        builder.CloseElement();
        builder.CloseElement();

        // The member is read once into a local, so the branch choice and every field below use the
        // same value during this render.
        var m = M;
        if (m == null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dialog-body two-col");
            builder.OpenElement(15, "div");
            builder.OpenElement(16, "label");
            builder.AddAttribute(17, "class", "field");
            builder.AddMarkupContent(18, "<span>جوال العميل</span>\r\n                        ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "class", "input lg ltr");
            builder.AddAttribute(21, "inputmode", "tel");
            builder.AddAttribute(22, "placeholder", "05xxxxxxxx");
            builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Enter));
            // Hand-written equivalent of binding value on oninput: the value is formatted in, the
            // binder writes back on each input event, and SetUpdatesAttributeName tells the
            // renderer that this event changes the value attribute.
            builder.AddAttribute(24, "value", BindConverter.FormatValue(_phone));
            builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, v => _phone = v, _phone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                    ");
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", "field");
            builder.AddMarkupContent(29, "<span>الاسم (اختياري للعميل الجديد)</span>\r\n                        ");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "class", "input");
            builder.AddAttribute(32, "value", BindConverter.FormatValue(_name));
            builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, v => _name = v, _name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            if (_err != null)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "change short");
                builder.OpenElement(36, "span");
                builder.AddContent(37, _err);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!S.Online)
                builder.AddMarkupContent(38, "<p class=\"muted tiny\">بدون نت: نربط الجوال وتنحسب النقاط لما ترتفع البيعة. الاستبدال يحتاج نت.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                ");
            builder.OpenElement(40, "div");
            builder.OpenComponent<NumPad>(41);
            // Limited to 12 characters and bound to the same _phone as the text input.
            builder.AddComponentParameter(42, "Max", 12);
            builder.AddComponentParameter(43, "Value", _phone);
            builder.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _phone = v));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n            ");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "dialog-foot row");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn primary lg grow");
            // Search stays disabled while busy or while Cart.NormalizePhone returns null for the
            // current text, so this button only looks up phone strings that normalize.
            builder.AddAttribute(50, "disabled", S.Busy || Evvano.Pos.Sales.Cart.NormalizePhone(_phone) == null);
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Find));
            builder.AddMarkupContent(52, "بحث");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "dialog-body");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "loy-card");
            builder.OpenElement(57, "div");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "loy-name");
            builder.AddContent(60, m.Name ?? "عميل");
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n                        ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "muted ltr-num");
            builder.AddContent(64, m.Phone);
            builder.CloseElement();
            builder.CloseElement();
            // The card has three exclusive states: program disabled, member data offline, or the
            // live balance with tier.
            if (!m.Enabled)
            {
                builder.AddMarkupContent(65, "<span class=\"muted\">برنامج الولاء موقف في الكافيه</span>");
            }
            else if (S.MemberOffline)
            {
                builder.AddMarkupContent(66, "<span class=\"muted\">بدون نت: الرصيد يبان لما يرجع الاتصال</span>");
            }
            else
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "loy-bal");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "loy-num ltr-num");
                builder.AddContent(71, m.Balance);
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                            ");
                builder.OpenElement(73, "span");
                builder.AddContent(74, m.Unit);
                builder.CloseElement();
                // The stamp target is appended only for stamp programs with a positive
                // StampsForReward; with Balance 3 and StampsForReward 10 the row shows 3, the
                // unit, then the target 10.
                if (m.Stamped && m.StampsForReward > 0)
                {
                    builder.OpenElement(75, "span");
                    builder.AddAttribute(76, "class", "muted tiny");
                    builder.AddMarkupContent(77, "من ");
                    builder.AddContent(78, m.StampsForReward);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                        ");
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "pill on");
                builder.AddContent(82, m.TierText);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Rewards are offered only when the program is enabled and the member data is not
            // offline; a member not found gets an extra note above the list.
            if (m.Enabled && !S.MemberOffline)
            {
                if (!m.Found)
                    builder.AddMarkupContent(83, "<p class=\"muted\">عميل جديد: ينضاف مع هذي البيعة وتنحسب له النقاط.</p>");
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "loy-rewards");
                if (m.DefaultReward != null)
                {
                    builder.OpenElement(86, "button");
                    // Highlighted when the cart holds a reward taken in redeem mode; disabled
                    // while busy or when the cart is empty.
                    builder.AddAttribute(87, "class", "loy-reward " + (C.HasReward && C.RewardRedeem ? "on" : ""));
                    builder.AddAttribute(88, "disabled", S.Busy || C.IsEmpty);
                    builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apply(null, true)));
                    builder.AddMarkupContent(90, "<span class=\"r-name\">استبدال</span>\r\n                                ");
                    builder.OpenElement(91, "span");
                    builder.AddAttribute(92, "class", "muted tiny");
                    builder.AddContent(93, m.DefaultReward);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // A null Rewards list is treated as empty. Each listed reward is highlighted when
                // its Id matches C.RewardId, and disabled while busy, when r.Can is false, or when
                // the cart is empty.
                foreach (var r in m.Rewards ?? new List<LoyaltyRewardInfo>())
                {
                    builder.OpenElement(94, "button");
                    builder.AddAttribute(95, "class", "loy-reward " + (C.RewardId == r.Id ? "on" : ""));
                    builder.AddAttribute(96, "disabled", S.Busy || !r.Can || C.IsEmpty);
                    builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apply(r.Id, false)));
                    builder.OpenElement(98, "span");
                    builder.AddAttribute(99, "class", "r-name");
                    builder.AddContent(100, r.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\r\n                                ");
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "muted tiny");
                    builder.AddContent(104, r.Desc);
                    builder.CloseElement();
                    builder.AddMarkupContent(105, "\r\n                                ");
                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "r-cost ltr-num");
                    builder.AddContent(108, r.Cost);
                    builder.AddContent(109, " ");
                    builder.AddContent(110, m.Unit);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // The empty-rewards note appears only when there is neither a default reward nor
                // any listed reward.
                if (m.DefaultReward == null && (m.Rewards?.Count ?? 0) == 0)
                    builder.AddMarkupContent(111, "<p class=\"muted\">ما فيه مكافآت للكاشير حاليًا.</p>");
                builder.CloseElement();
                if (C.IsEmpty)
                    builder.AddMarkupContent(112, "<p class=\"muted tiny\">أضف الأصناف أول عشان تطبق مكافأة.</p>");
            }
            // Errors are shown in the member view too, so a failed Apply surfaces here.
            if (_err != null)
            {
                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "change short");
                builder.OpenElement(115, "span");
                builder.AddContent(116, _err);
                builder.CloseElement();
                builder.CloseElement();
            }
            // An applied reward is shown as a discount: its note, then a minus sign before
            // PosSession.Money(C.RewardApplied).
            if (C.HasReward)
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "change");
                builder.OpenElement(119, "span");
                builder.AddContent(120, C.RewardNote);
                builder.CloseElement();
                builder.OpenElement(121, "span");
                builder.AddAttribute(122, "class", "ltr-num");
                builder.AddContent(123, "-");
                builder.AddContent(124, PosSession.Money(C.RewardApplied));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(125, "\r\n            ");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "dialog-foot row");
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "btn ghost lg");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
            builder.AddMarkupContent(131, "شيل العميل");
            builder.CloseElement();
            // Clearing the reward is offered only when one is applied; the button calls
            // C.ClearReward directly.
            if (C.HasReward)
            {
                builder.OpenElement(132, "button");
                builder.AddAttribute(133, "class", "btn ghost lg");
                builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => C.ClearReward()));
                builder.AddMarkupContent(135, "بدون مكافأة");
                builder.CloseElement();
            }
            // Done only raises OnClose; this button changes nothing on the cart.
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "class", "btn primary lg grow");
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(139, "تم");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
