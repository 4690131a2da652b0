/*
 * Two touch keypads, NumPad for amounts and PinPad for staff codes, that build their markup by
 * hand. Each button's click runs Press, which works out the new text from the current Value and
 * passes it to ValueChanged. Neither component assigns Value itself, so a key press only shows
 * once the parent passes the new value back, as a two-way binding does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>لوحة أرقام للمس: الأرقام والفاصلة والمسح. Max = أطول قيمة.</summary>
public class NumPad : ComponentBase
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public int Max { get; set; } = 9;

    private static readonly string[] Keys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "⌫"];

    private Task Press(string k)
    {
        var v = Value ?? "";
        // Backspace works at any length. A digit or dot is dropped without any callback once the
        // text is Max long, and so is a second dot: with "12.5", pressing "." changes nothing.
        if (k == "⌫") v = v.Length > 0 ? v[..^1] : v;
        else if (v.Length >= Max || (k == "." && v.Contains('.'))) return Task.CompletedTask;
        else v += k;
        return ValueChanged.InvokeAsync(v);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "numpad");
        b.AddAttribute(2, "dir", "ltr");
        foreach (var k in Keys)
        {
            b.OpenElement(3, "button");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "class", "nkey");
            // foreach gives k a fresh variable on each pass, so every button's lambda presses its
            // own key.
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(k)));
            b.AddContent(7, k);
            b.CloseElement();
        }
        b.CloseElement();
    }
}

/// <summary>رمز الموظف: نقاط بدل الأرقام، لوحة أرقام، وزر التأكيد (4 إلى 6 أرقام).</summary>
public class PinPad : ComponentBase
{
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback OnSubmit { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string SubmitText { get; set; } = "دخول";

    private const int MaxLength = 6;
    private static readonly string[] Keys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫"];

    private Task Press(string k)
    {
        var v = Value ?? "";
        if (k == "C") v = "";
        else if (k == "⌫") v = v.Length > 0 ? v[..^1] : v;
        else if (v.Length < MaxLength) v += k;
        // This runs for every key, including a digit past the sixth that left the text unchanged.
        return ValueChanged.InvokeAsync(v);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var len = Value?.Length ?? 0;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pinpad");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pin-dots");
        // Draws at least four dots, one filled per digit typed: two digits give two filled and two
        // empty, and five digits give five filled.
        for (var i = 0; i < Math.Max(4, len); i++)
        {
            b.OpenElement(4, "span");
            b.AddAttribute(5, "class", "pin-dot " + (i < len ? "on" : ""));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "numpad");
        b.AddAttribute(8, "dir", "ltr");
        foreach (var k in Keys)
        {
            b.OpenElement(9, "button");
            b.AddAttribute(10, "type", "button");
            b.AddAttribute(11, "class", "nkey");
            b.AddAttribute(12, "disabled", Disabled);
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(k)));
            b.AddContent(14, k == "C" ? "مسح" : k);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(15, "button");
        b.AddAttribute(16, "type", "button");
        b.AddAttribute(17, "class", "btn primary lg block");
        // Stays disabled below four digits, matching the four-to-six digit codes.
        b.AddAttribute(18, "disabled", Disabled || len < 4);
        b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSubmit));
        b.AddContent(20, SubmitText);
        b.CloseElement();

        b.CloseElement();
    }
}
