/*
 * Builds a product options dialog by hand with RenderTreeBuilder, where the user picks options,
 * sets a quantity and adds the item to the cart. The chosen option ids start from Cart.Defaults,
 * and Toggle edits them group by group. The quantity buttons keep _qty between 1 and Cart.MaxQty,
 * and the footer shows the unit price times the quantity, recomputed on each render. Add hands the
 * ids and quantity to S.Cart.Add: a returned message stays on screen and the dialog stays open,
 * while null fires OnClose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Evvano.Pos.Api;
using Evvano.Pos.Sales;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>Product → options → quantity → add.</summary>
public class OptionsDialog : PosComponent
{
    [Parameter][EditorRequired] public Product Product { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// One set holds option ids from every group, so Toggle clears only the ids of the tapped
    /// group.
    /// </summary>
    private HashSet<int> _chosen = new HashSet<int>();
    private int _qty = 1;
    private string? _error;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Seeded here rather than at the field, because Blazor sets the Product parameter before
        // OnInitialized; a later change of Product does not reseed.
        _chosen = Cart.Defaults(Product).ToHashSet();
    }

    /// <summary>
    /// Base price plus the delta of each chosen option, e.g. price 10 with chosen deltas 2 and -1
    /// gives 11.
    /// </summary>
    private decimal Unit => Product.Price + Product.Groups.SelectMany(g => g.Options)
        .Where(o => _chosen.Contains(o.Id)).Sum(o => o.Delta);

    private void Toggle(OptionGroup g, ProductOption o)
    {
        _error = null;
        // Remove returns false when the id was absent, so each tap flips the option on or off.
        if (g.Multiple) { if (!_chosen.Remove(o.Id)) _chosen.Add(o.Id); return; }
        var was = _chosen.Contains(o.Id);
        // Single-choice group: clear every id of the group, then add back the tapped one unless it
        // was already on. In an optional group, re-tapping the chosen option leaves the group
        // empty.
        foreach (var x in g.Options) _chosen.Remove(x.Id);
        if (!was || g.Required) _chosen.Add(o.Id); // a required single choice can't be cleared by re-tap
    }

    private async Task Add()
    {
        // The cart returns null on success and an error message otherwise.
        _error = S.Cart.Add(Product, _chosen, _qty);
        if (_error == null) await OnClose.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers are fixed literals per source position, and each helper uses its own
        // range so Blazor's diff stays stable. They must not be computed at run time.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "overlay");
        // A click on the backdrop closes the dialog; the inner div stops propagation so clicks
        // inside it do not reach here.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "dialog");
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        RenderHead(b);
        b.AddMarkupContent(15, "\n");

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "dialog-body");
        foreach (var g in Product.Groups) RenderGroup(b, g);
        RenderQuantity(b);
        // Toggle resets _error, so the alert disappears after the next option tap.
        if (_error != null)
        {
            b.OpenElement(54, "div");
            b.AddAttribute(55, "class", "alert error");
            b.AddContent(56, _error);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(57, "\n");

        RenderFoot(b);

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder b)
    {
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dialog-head");
        b.OpenElement(8, "h2");
        b.AddContent(9, Product.Name);
        b.CloseElement();
        b.AddMarkupContent(10, "\n");
        b.OpenElement(11, "button");
        b.AddAttribute(12, "class", "x");
        b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        b.AddMarkupContent(14, "✕");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderGroup(RenderTreeBuilder b, OptionGroup g)
    {
        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "group");

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "group-name");
        b.AddContent(22, g.Name);
        if (g.Required) b.AddMarkupContent(23, "<span class=\"badge\">إلزامي</span>");
        if (g.Multiple) b.AddMarkupContent(24, "<span class=\"muted tiny\">أكثر من خيار</span>");
        b.CloseElement();
        b.AddMarkupContent(25, "\n");

        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "chips");
        foreach (var o in g.Options)
        {
            b.OpenElement(28, "button");
            // Renders "chip on" when chosen and "chip " otherwise.
            b.AddAttribute(29, "class", "chip " + (_chosen.Contains(o.Id) ? "on" : ""));
            // The foreach variables are fresh per iteration, so each lambda toggles its own group
            // and option.
            b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(g, o)));
            b.OpenElement(31, "span");
            b.AddContent(32, o.Name);
            b.CloseElement();
            if (o.Delta != 0m)
            {
                b.OpenElement(33, "span");
                b.AddAttribute(34, "class", "delta");
                // Negative deltas already carry "-" from ToString, so only positives get a "+".
                b.AddContent(35, o.Delta > 0m ? "+" : "");
                // "0.##" drops trailing zeros, e.g. 2.50 shows as "2.5" and 3 as "3".
                b.AddContent(36, o.Delta.ToString("0.##", CultureInfo.InvariantCulture));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderQuantity(RenderTreeBuilder b)
    {
        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "group");
        b.AddMarkupContent(39, "<div class=\"group-name\">الكمية</div>\n");

        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "qty lg");

        b.OpenElement(42, "button");
        b.AddAttribute(43, "class", "qbtn");
        // Caps the quantity at Cart.MaxQty.
        b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _qty = Math.Min(Cart.MaxQty, _qty + 1)));
        b.AddContent(45, "+");
        b.CloseElement();
        b.AddMarkupContent(46, "\n");

        b.OpenElement(47, "span");
        b.AddContent(48, _qty);
        b.CloseElement();
        b.AddMarkupContent(49, "\n");

        b.OpenElement(50, "button");
        b.AddAttribute(51, "class", "qbtn");
        // The quantity never drops below 1.
        b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _qty = Math.Max(1, _qty - 1)));
        b.AddMarkupContent(53, "−");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderFoot(RenderTreeBuilder b)
    {
        b.OpenElement(58, "div");
        b.AddAttribute(59, "class", "dialog-foot");
        b.OpenElement(60, "button");
        b.AddAttribute(61, "class", "btn primary lg block");
        b.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        b.AddMarkupContent(63, "\nأضف للطلب · ");
        b.OpenElement(64, "span");
        b.AddAttribute(65, "class", "ltr-num");
        // Shows the line total, e.g. unit 11 with quantity 3 gives 33, formatted by
        // PosSession.Money.
        b.AddContent(66, PosSession.Money(Unit * _qty));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }
}
