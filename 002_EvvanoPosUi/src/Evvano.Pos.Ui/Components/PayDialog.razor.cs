/*
 * Takes payment input for the cash, card or split method, checks it, and sends it to the Pay
 * callback if one is set, else to S.Checkout. The dialog closes only on success. The total is
 * Amount, or S.Cart.Total when Amount is null.
 */
using System.Globalization;
using Evvano.Pos.Api;
using Evvano.Pos.Sales;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

public partial class PayDialog
{
    [Parameter, EditorRequired] public string Method { get; set; } = "cash";
    [Parameter] public decimal? Amount { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public Func<string, decimal?, decimal?, Task<bool>>? Pay { get; set; }

    private ElementReference _root;
    private string _given = "";
    private string _cash = "";  // split: the cash part

    /// <summary>
    /// Empty or unparseable input gives null.
    /// </summary>
    decimal? CashPart => decimal.TryParse(_cash, NumberStyles.Number, CultureInfo.InvariantCulture, out var c) ? c : null;
    /// <summary>
    /// Total 100 and cash 30 gives a card part of 70. The Max keeps it from going negative.
    /// </summary>
    decimal CardPart => Math.Max(0, Total - (CashPart ?? 0));
    /// <summary>
    /// Only split is checked. The cash part must lie strictly between zero and the total.
    /// </summary>
    string? SplitError =>
        Method != "split" ? null :
        CashPart is not { } c ? "اكتب الجزء النقدي" :
        c <= 0 ? "اكتب الجزء النقدي" :
        c >= Total ? "الجزء النقدي لازم يكون أقل من الإجمالي" : null;

    decimal Total => Amount ?? S.Cart.Total;

    decimal? Given => decimal.TryParse(_given, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    /// <summary>
    /// Total 80 and given 100 gives 20. Given 50 gives -30, which Confirm refuses.
    /// </summary>
    decimal Change => Method == "cash" && Given is { } g ? g - Total : 0;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // A failed focus is swallowed.
        if (first && Method == "card")
        {
            try { await _root.FocusAsync(); }
            catch { }
        }
    }

    /// <summary>
    /// Does nothing while S.Busy is true.
    /// </summary>
    Task Close() => S.Busy ? Task.CompletedTask : OnClose.InvokeAsync();

    private async Task Confirm()
    {
        if (Change < 0 || SplitError != null) return;
        // Cash with no parsed amount counts as the exact total.
        var received = Method == "cash" ? Given ?? Total : (decimal?)null;
        var cashPart = Method == "split" ? CashPart : null;
        bool done;
        if (Pay != null)
        {
            done = await Pay(Method, received, cashPart);
        }
        else
        {
            done = await S.Checkout(Method, received, cashPart) != null;
        }
        if (done)
            await OnClose.InvokeAsync();
    }

    private async Task Key(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Confirm();
        else if (e.Key == "Escape") await Close();
    }
}
