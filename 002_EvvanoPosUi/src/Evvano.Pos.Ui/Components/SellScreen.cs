/*
 * Renders the cashier's sell screen as a hand-built Blazor render tree. It has a top bar with the
 * device names, a search box, the sync status and the panel buttons; a touch menu of category
 * pills and product tiles; and a cart column with lines, discounts, loyalty, totals and pay
 * buttons. Most menu and dialog interactions only change a private field on this component, and
 * the next render reads those fields to decide what to draw, while cart and sync actions call
 * straight into members reached through S. Product taps go through Tap, which either opens the
 * options dialog or adds the product to the cart. Dialogs and panels are appended after the body,
 * and each one closes by resetting its own field through the OnClose callback it receives.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Evvano.Pos.Api;
using Evvano.Pos.Sales;
using Evvano.Pos.Ui.Services;

namespace Evvano.Pos.Ui.Components;

/// <summary>الصفحة الرئيسية للكاشير: قائمة على اليمين (للمس) والسلة على اليسار.
/// الطلبات والوردية والمبيعات والإعدادات أزرار في الشريط العلوي، وكل لوحة منها مكوّن مستقل يُغلق بـ OnClose.</summary>
public class SellScreen : PosComponent
{
    /// <summary>
    /// Raw search text, rewritten on every keystroke by the binder on the search input. The
    /// untrimmed value decides whether the clear button shows, and the trimmed value drives
    /// filtering in Products.
    /// </summary>
    string _q = "";
    /// <summary>
    /// Id of the selected category pill. Null means the "all" pill, which shows products from every
    /// category.
    /// </summary>
    int? _cat;
    /// <summary>
    /// Product whose options still have to be chosen. While it is non-null, OptionsDialog is
    /// rendered, and that dialog's OnClose sets it back to null.
    /// </summary>
    Product? _optionsFor;
    /// <summary>
    /// Method key handed to PayDialog: "cash", "card" or "split", set by the three pay buttons.
    /// Null keeps the dialog closed.
    /// </summary>
    string? _pay;

    /// <summary>
    /// A single enum value holds the open panel, so at most one of the sales, settings, shift and
    /// orders panels is rendered at a time.
    /// </summary>
    enum Panel { None, Sales, Settings, Shift, Orders }
    Panel _panel = Panel.None;

    /// <summary>سطر السلة الذي يُفتح لتخفيضه (null = مغلقة). تخفيض مستقل لكل صنف.</summary>
    CartLine? _discountLine;
    /// <summary>تخفيض على الفاتورة كلها — مستقل عن أي تخفيضات على الأصناف.</summary>
    bool _discountOrder;
    /// <summary>مودال خدمة الولاء مفتوح.</summary>
    bool _loyalty;

    /// <summary>
    /// When there is no catalog, Categories yields an empty sequence. The pills, the grid and the
    /// VAT figures then render empty or zero instead of dereferencing null.
    /// </summary>
    Catalog? Catalog => S.Catalog;
    IEnumerable<Category> Categories => Catalog?.Categories ?? Enumerable.Empty<Category>();

    /// <summary>بحث غير فارغ ⇒ يستثني التصنيف: النص يؤخذ من كل الأصناف مهما كان التصنيف المفتوح.</summary>
    IEnumerable<Product> Products
    {
        get
        {
            // Trimming makes whitespace-only input count as no search. For example, "  " falls
            // through to the category filter, while " lat " matches "Latte" case-insensitively in
            // every category, even if a pill is selected.
            var q = _q.Trim();
            if (q.Length > 0)
                return Categories.SelectMany(c => c.Products)
                                 .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase));
            // The pattern binds the id only when a pill is selected. An id that matches no
            // category yields an empty sequence, which leads to the empty-menu message.
            if (_cat is { } id)
                return Categories.Where(c => c.Id == id).SelectMany(c => c.Products);
            return Categories.SelectMany(c => c.Products);
        }
    }

    /// <summary>
    /// Handles a tap on an available product tile. Products that need a choice are parked in
    /// _optionsFor and not added here; all others are added with Cart.Defaults(p) as their
    /// selections.
    /// </summary>
    void Tap(Product p)
    {
        if (Cart.NeedsChoice(p)) { _optionsFor = p; return; }
        // Only a non-null result from Add is surfaced, shown as a warning notice. A null result
        // adds nothing visible beyond the new cart state.
        var issue = S.Cart.Add(p, Cart.Defaults(p));
        if (issue != null) S.Say(issue, NoticeKind.Warn);
    }

    /// <summary>
    /// Every money amount on screen goes through PosSession.Money. Discounts and rewards are the
    /// exception: they are written with invariant "0.00" and an explicit leading minus.
    /// </summary>
    static string Fmt(decimal v) => PosSession.Money(v);

    /// <summary>
    /// Each sequence number is a constant tied to its position in this method, and Blazor's diffing
    /// matches frames by it. Inside loops the same numbers repeat for every item. A new element
    /// needs numbers that no other position already uses, so existing ones must not be shifted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sell");

        // الشريط العلوي
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "topbar");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "brand");
        builder.AddMarkupContent(6, "<span class=\"logo-mark sm\">ق</span>\r\n            ");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cafe-name");
        // The null-conditional reads render blank text when no device is set, instead of throwing.
        builder.AddContent(10, S.Device?.Cafe.Name);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n                ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "muted tiny");
        builder.AddContent(14, S.Device?.Branch.Name);
        builder.AddMarkupContent(15, " · ");
        builder.AddContent(16, S.Device?.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "search");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "class", "input");
        builder.AddAttribute(22, "placeholder", "بحث في المنيو…");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(_q));
        // Binding on oninput updates _q on each keystroke, so the grid refilters live.
        // SetUpdatesAttributeName marks "value" as the attribute this binder keeps in sync.
        builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, v => _q = v, _q));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The clear button shows for any non-empty text, spaces included, and resets the search to
        // an empty string.
        if (_q.Length > 0)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "search-x");
            builder.AddAttribute(28, "title", "مسح البحث");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _q = ""));
            builder.AddMarkupContent(30, "✕");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n        ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "top-actions");
        builder.OpenElement(34, "button");
        // The connection chip is also the manual sync trigger: clicking it calls S.SyncNow. Its
        // class and tooltip switch on S.Online, and the offline tooltip says selling continues
        // while sales upload later.
        builder.AddAttribute(35, "class", "net-chip " + (S.Online ? "on" : "off"));
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, S.SyncNow));
        builder.AddAttribute(37, "title", S.Online ? "متصل بالسيرفر" : "غير متصل: البيع شغال والمبيعات ترتفع لاحقًا");
        builder.AddMarkupContent(38, "<span class=\"net-dot\"></span>\r\n                ");
        builder.OpenElement(39, "span");
        builder.AddContent(40, S.Online ? "متصل" : "بدون نت");
        builder.CloseElement();
        // The pending and rejected counters are drawn only when positive, so a chip with nothing
        // queued shows just the dot and the label.
        if (S.PendingCount > 0)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "net-count");
            builder.AddContent(43, S.PendingCount);
            builder.AddMarkupContent(44, " ⇡");
            builder.CloseElement();
        }
        if (S.RejectedCount > 0)
        {
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "net-count bad");
            builder.AddContent(47, S.RejectedCount);
            builder.AddContent(48, " !");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n            ");

        builder.OpenElement(50, "button");
        // While S.WaitingCount is positive, the orders button gets the "ring" class and a count
        // badge. At zero it is a plain button.
        builder.AddAttribute(51, "class", "btn ghost orders-btn " + (S.WaitingCount > 0 ? "ring" : ""));
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _panel = Panel.Orders));
        builder.AddMarkupContent(53, "\r\n                الطلبات\r\n");
        if (S.WaitingCount > 0)
        {
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "count");
            builder.AddContent(56, S.WaitingCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n            ");

        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "btn ghost");
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _panel = Panel.Shift));
        builder.AddMarkupContent(61, "الوردية");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n            ");

        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", "btn ghost");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _panel = Panel.Sales));
        builder.AddMarkupContent(66, "مبيعات اليوم");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n            ");

        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "class", "btn ghost");
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _panel = Panel.Settings));
        builder.AddMarkupContent(71, "الإعدادات");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n            ");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "user-chip");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "avatar sm");
        // The avatar shows the first character of the user's name, and the full name follows
        // beside it.
        builder.AddContent(77, S.User?.Name.Substring(0, 1));
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n                ");
        builder.OpenElement(79, "span");
        builder.AddContent(80, S.User?.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n            ");

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn ghost");
        builder.AddAttribute(84, "title", "قفل");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, S.Lock));
        builder.AddMarkupContent(86, "🔒 قفل");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n\r\n    ");

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "sell-body");

        // المنيو
        builder.OpenElement(90, "main");
        builder.AddAttribute(91, "class", "menu");
        builder.OpenElement(92, "nav");
        builder.AddAttribute(93, "class", "cats");
        builder.OpenElement(94, "button");
        // The "all" pill is highlighted exactly when no category id is selected.
        builder.AddAttribute(95, "class", "pill " + (_cat == null ? "on" : ""));
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cat = null));
        builder.AddMarkupContent(97, "الكل");
        builder.CloseElement();
        // Each iteration has its own c, so every pill's click lambda sets that pill's own category
        // id.
        foreach (var c in Categories)
        {
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "pill " + (_cat == c.Id ? "on" : ""));
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cat = c.Id));
            builder.AddContent(101, c.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(102, "\r\n            ");

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "grid");
        // Products is a lazy query, so it is evaluated here against the current _q and _cat. The
        // empty check after the loop evaluates it again.
        foreach (var p in Products)
        {
            builder.OpenElement(105, "button");
            // Unavailable products get the "off" class plus the disabled attribute, so their click
            // never reaches Tap. They also carry a not-available badge.
            builder.AddAttribute(106, "class", "product " + (p.Available ? "" : "off"));
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tap(p)));
            builder.AddAttribute(108, "disabled", !p.Available);
            // A tile shows the product image when one is set. Otherwise it shows a placeholder
            // holding the first character of the name.
            if (p.Image != null)
            {
                builder.OpenElement(109, "img");
                builder.AddAttribute(110, "src", p.Image);
                builder.AddAttribute(111, "alt");
                builder.AddAttribute(112, "loading", "lazy");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "ph");
                builder.AddContent(115, p.Name.Substring(0, 1));
                builder.CloseElement();
            }
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "p-name");
            builder.AddContent(118, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n                        ");
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "p-price");
            builder.AddContent(122, Fmt(p.Price));
            builder.CloseElement();
            if (!p.Available)
                builder.AddMarkupContent(123, "<span class=\"p-off\">غير متوفر</span>");
            // The options marker only reflects Groups.Count. Whether a tap opens the options
            // dialog is decided separately, by Cart.NeedsChoice.
            if (p.Groups.Count > 0)
                builder.AddMarkupContent(124, "<span class=\"p-opts\" title=\"له خيارات\">⋯</span>");
            builder.CloseElement();
        }
        // The empty message gains its "matching the search" suffix only when the search is not
        // blank. This mirrors the trimmed test in Products, so whitespace alone reads as a plain
        // empty menu.
        if (!Products.Any())
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "empty");
            builder.AddMarkupContent(127, "ما فيه أصناف ");
            builder.AddContent(128, string.IsNullOrWhiteSpace(_q) ? "" : "تطابق البحث");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n\r\n        ");

        // السلة
        builder.OpenElement(130, "aside");
        builder.AddAttribute(131, "class", "cart");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "cart-head");
        builder.AddMarkupContent(134, "<h2>الطلب</h2>");
        // The clear-cart button exists only while the cart has lines, and it calls S.Cart.Clear
        // directly.
        if (!S.Cart.IsEmpty)
        {
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "btn ghost sm");
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, S.Cart.Clear));
            builder.AddMarkupContent(138, "تفريغ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(139, "\r\n            ");

        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "cart-lines");
        if (S.Cart.IsEmpty)
            builder.AddMarkupContent(142, "<div class=\"cart-empty\"><div class=\"big-icon\">☕</div><p class=\"muted\">اضغط على صنف لإضافته</p></div>");
        foreach (var l in S.Cart.Lines)
        {
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "line");
            // Keying each row by l.Key lets the diff match rows to their lines when lines are
            // added or removed, instead of matching them by position.
            builder.SetKey(l.Key);

            builder.OpenElement(145, "button");
            builder.AddAttribute(146, "type", "button");
            builder.AddAttribute(147, "class", "line-info");
            builder.AddAttribute(148, "title", "خصم على الصنف");
            // Tapping a line's info area stores that CartLine and opens DiscountDialog for it.
            // Each line is discounted on its own.
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _discountLine = l));
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "line-name");
            builder.AddContent(152, l.Product.Name);
            builder.CloseElement();
            if (l.OptionsText != null)
            {
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "line-opts");
                builder.AddContent(155, l.OptionsText);
                builder.CloseElement();
            }
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "muted tiny ltr-num");
            builder.AddContent(158, Fmt(l.Unit));
            builder.CloseElement();
            // A discounted line shows its discount text and the amount. An undiscounted line shows
            // a hint to add a discount instead.
            if (l.HasDiscount)
            {
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "line-disc");
                builder.AddContent(161, l.DiscountText);
                builder.AddContent(162, " ");
                builder.OpenElement(163, "span");
                builder.AddAttribute(164, "class", "ltr-num");
                builder.AddContent(165, "-");
                builder.AddContent(166, l.Discount.ToString("0.00", CultureInfo.InvariantCulture));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(167, "<div class=\"line-disc-add\">٪ خصم</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                        ");

            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "qty");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "qbtn");
            // Both quantity buttons pass a new absolute quantity to S.Cart.SetQty, one above or
            // one below the current value. What happens at zero or below is left to SetQty.
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => S.Cart.SetQty(l, l.Qty + 1)));
            builder.AddContent(174, "+");
            builder.CloseElement();
            builder.AddMarkupContent(175, "\r\n                            ");
            builder.OpenElement(176, "span");
            builder.AddContent(177, l.Qty);
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n                            ");
            builder.OpenElement(179, "button");
            builder.AddAttribute(180, "class", "qbtn");
            builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => S.Cart.SetQty(l, l.Qty - 1)));
            builder.AddMarkupContent(182, "−");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n                        ");

            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "line-total");
            // For a discounted line, the gross amount is struck through and the line total is
            // shown after it.
            if (l.HasDiscount)
            {
                builder.OpenElement(186, "s");
                builder.AddAttribute(187, "class", "muted tiny");
                builder.AddContent(188, Fmt(l.Gross));
                builder.CloseElement();
            }
            builder.AddContent(189, Fmt(l.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(190, "\r\n            ");

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "cart-extra");
        builder.OpenElement(193, "input");
        builder.AddAttribute(194, "class", "input sm");
        builder.AddAttribute(195, "placeholder", "ملاحظة على الطلب");
        builder.AddAttribute(196, "value", BindConverter.FormatValue(S.Cart.Note));
        // The note binds on onchange, so S.Cart.Note is written when the input commits, not on
        // every keystroke as the search is.
        builder.AddAttribute(197, "onchange", EventCallback.Factory.CreateBinder(this, v => S.Cart.Note = v, S.Cart.Note));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(198, "\r\n            ");

        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "cart-foot");
        // The before-discount subtotal and the discount row appear only while the cart reports a
        // discount.
        if (S.Cart.HasDiscount)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "sum-row muted");
            builder.AddMarkupContent(203, "<span>قبل الخصم</span>");
            builder.OpenElement(204, "span");
            builder.AddAttribute(205, "class", "ltr-num");
            builder.AddContent(206, Fmt(S.Cart.Subtotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(207, "\r\n                    ");

            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "sum-row disc");
            builder.OpenElement(210, "span");
            builder.AddMarkupContent(211, "الخصم ");
            // The approver's name is shown only for a manual discount with a recorded name,
            // recorded by someone other than the current user. For example, with user Id 5,
            // DiscountById 7 and a name set, the row reads "· approved by" plus that name; if
            // DiscountById is 5, the suffix is empty.
            var approver = S.Cart.HasManualDiscount && S.Cart.DiscountByName != null && S.Cart.DiscountById != S.User?.Id
                ? "· وافق " + S.Cart.DiscountByName
                : "";
            builder.AddContent(212, approver);
            builder.CloseElement();
            builder.AddMarkupContent(213, "\r\n                        ");
            builder.OpenElement(214, "span");
            builder.AddAttribute(215, "class", "ltr-num");
            builder.AddContent(216, "-");
            builder.AddContent(217, S.Cart.Discount.ToString("0.00", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(218, "button");
        builder.AddAttribute(219, "type", "button");
        // The loyalty button opens LoyaltyDialog and gets the "on" class while a member is
        // attached to the cart.
        builder.AddAttribute(220, "class", "btn ghost sm loy-btn " + (S.Cart.Member != null ? "on" : ""));
        builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _loyalty = true));
        // The member label follows this precedence. An applied reward shows its amount first.
        // Failing that, a stale reward shows a re-apply warning. Failing both, the balance and
        // unit are shown, but only when member data is not offline and the member is enabled.
        if (S.Cart.Member is { } m)
        {
            builder.OpenElement(222, "span");
            builder.AddMarkupContent(223, "⭐ ");
            // The member's name is shown when present, with the phone as fallback.
            builder.AddContent(224, m.Name ?? m.Phone);
            builder.CloseElement();
            if (S.Cart.HasReward)
            {
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, "class", "ltr-num");
                builder.AddMarkupContent(227, "· مكافأة -");
                builder.AddContent(228, S.Cart.RewardApplied.ToString("0.00", CultureInfo.InvariantCulture));
                builder.CloseElement();
            }
            else if (S.Cart.RewardStale)
            {
                builder.AddMarkupContent(229, "<span class=\"warn-txt\">· الطلب تغيّر، أعد تطبيق المكافأة</span>");
            }
            else if (!S.MemberOffline && m.Enabled)
            {
                builder.OpenElement(230, "span");
                builder.AddAttribute(231, "class", "muted ltr-num");
                builder.AddMarkupContent(232, "· ");
                builder.AddContent(233, m.Balance);
                builder.AddContent(234, " ");
                builder.AddContent(235, m.Unit);
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(236, "<span>⭐ عميل الولاء (جوال)</span>");
        }
        builder.CloseElement();

        if (!S.Cart.IsEmpty)
        {
            builder.OpenElement(237, "button");
            builder.AddAttribute(238, "type", "button");
            builder.AddAttribute(239, "class", "btn ghost sm disc-btn");
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _discountOrder = true));
            // Once an order discount is set, the button shows OrderDiscountApplied, not
            // OrderDiscount, and offers editing. Until then it offers to add one.
            builder.AddContent(241, S.Cart.OrderDiscount > 0m
                ? "خصم الفاتورة: " + S.Cart.OrderDiscountApplied.ToString("0.00", CultureInfo.InvariantCulture) + " (تعديل)"
                : "٪ خصم على الفاتورة");
            builder.CloseElement();
        }

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "sum-row muted");
        builder.OpenElement(244, "span");
        builder.AddMarkupContent(245, "الضريبة المضمنة (");
        // With the "0.##" format, a rate of 15 prints as "15" and 12.5 as "12.5". With no catalog
        // the rate prints blank, and the tax is computed with a rate of 0.
        builder.AddContent(246, Catalog?.VatRate.ToString("0.##", CultureInfo.InvariantCulture));
        builder.AddContent(247, "%)");
        builder.CloseElement();
        builder.OpenElement(248, "span");
        builder.AddAttribute(249, "class", "ltr-num");
        // Included VAT is derived from S.Cart.Total, the amount after discounts, not from the
        // subtotal.
        builder.AddContent(250, Fmt(Cart.VatOf(S.Cart.Total, Catalog?.VatRate ?? 0m)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(251, "\r\n                ");

        builder.OpenElement(252, "div");
        builder.AddAttribute(253, "class", "sum-row total");
        builder.AddMarkupContent(254, "<span>الإجمالي</span>");
        builder.OpenElement(255, "span");
        builder.AddAttribute(256, "class", "ltr-num");
        builder.AddContent(257, Fmt(S.Cart.Total));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(258, "\r\n                ");

        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "pay-btns");
        builder.OpenElement(261, "button");
        builder.AddAttribute(262, "class", "btn pay cash");
        // Cash and card payment are blocked while the cart is empty or S.Busy is set.
        builder.AddAttribute(263, "disabled", S.Cart.IsEmpty || S.Busy);
        builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pay = "cash"));
        builder.AddMarkupContent(265, "💵 نقدي");
        builder.CloseElement();
        builder.AddMarkupContent(266, "\r\n                    ");
        builder.OpenElement(267, "button");
        builder.AddAttribute(268, "class", "btn pay card");
        builder.AddAttribute(269, "disabled", S.Cart.IsEmpty || S.Busy);
        builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pay = "card"));
        builder.AddMarkupContent(271, "💳 شبكة");
        builder.CloseElement();
        builder.AddMarkupContent(272, "\r\n                    ");
        builder.OpenElement(273, "button");
        builder.AddAttribute(274, "class", "btn pay split");
        // Split payment additionally needs a total of at least 1. For example, a 0.50 total leaves
        // cash and card enabled but disables split.
        builder.AddAttribute(275, "disabled", S.Cart.IsEmpty || S.Busy || S.Cart.Total < 1m);
        builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _pay = "split"));
        builder.AddMarkupContent(277, "💵+💳 تقسيم");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // النوافذ واللوحات
        if (_optionsFor != null)
        {
            // The overlays are drawn after the sell body and are gated by independent fields. More
            // than one dialog can therefore be rendered at once, on top of whichever panel is
            // open.
            builder.OpenComponent<OptionsDialog>(278);
            builder.AddComponentParameter(279, "Product", _optionsFor);
            builder.AddComponentParameter(280, "OnClose", EventCallback.Factory.Create(this, () => _optionsFor = null));
            builder.CloseComponent();
        }
        if (_discountLine != null)
        {
            // Passing Line makes DiscountDialog apply to a single cart line. Omitting it, as the
            // whole-invoice instance does, gives the order-wide variant. The separate sequence
            // numbers keep the two instances distinct.
            builder.OpenComponent<DiscountDialog>(281);
            builder.AddComponentParameter(282, "Line", _discountLine);
            builder.AddComponentParameter(283, "OnClose", EventCallback.Factory.Create(this, () => _discountLine = null));
            builder.CloseComponent();
        }
        if (_discountOrder)
        {
            builder.OpenComponent<DiscountDialog>(284);
            builder.AddComponentParameter(285, "OnClose", EventCallback.Factory.Create(this, () => _discountOrder = false));
            builder.CloseComponent();
        }
        if (_loyalty)
        {
            builder.OpenComponent<LoyaltyDialog>(286);
            builder.AddComponentParameter(287, "OnClose", EventCallback.Factory.Create(this, () => _loyalty = false));
            builder.CloseComponent();
        }
        if (_pay != null)
        {
            builder.OpenComponent<PayDialog>(288);
            // The method string chosen by the pay button goes to PayDialog. Closing the dialog
            // clears _pay, so the same button can reopen it.
            builder.AddComponentParameter(289, "Method", _pay);
            builder.AddComponentParameter(290, "OnClose", EventCallback.Factory.Create(this, () => _pay = null));
            builder.CloseComponent();
        }
        if (_panel == Panel.Sales)
        {
            builder.OpenComponent<SalesPanel>(291);
            builder.AddComponentParameter(292, "OnClose", EventCallback.Factory.Create(this, () => _panel = Panel.None));
            builder.CloseComponent();
        }
        if (_panel == Panel.Orders)
        {
            builder.OpenComponent<OrdersPanel>(293);
            builder.AddComponentParameter(294, "OnClose", EventCallback.Factory.Create(this, () => _panel = Panel.None));
            builder.CloseComponent();
        }
        if (_panel == Panel.Shift)
        {
            builder.OpenComponent<ShiftPanel>(295);
            builder.AddComponentParameter(296, "OnClose", EventCallback.Factory.Create(this, () => _panel = Panel.None));
            builder.CloseComponent();
        }
        // The open-shift dialog is rendered whenever there is no shift and the shift panel is not
        // showing. It gets no OnClose from this screen, so it stays until S.Shift becomes non-null
        // or the shift panel is opened.
        if (S.Shift == null && _panel != Panel.Shift)
        {
            builder.OpenComponent<OpenShiftDialog>(297);
            builder.CloseComponent();
        }
        if (_panel == Panel.Settings)
        {
            builder.OpenComponent<SettingsPanel>(298);
            builder.AddComponentParameter(299, "OnClose", EventCallback.Factory.Create(this, () => _panel = Panel.None));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
