/*
 * Renders the staff sign-in screen: the cashier taps a staff tile, then enters a PIN by keyboard
 * or through the PinPad child, and the picked Id and PIN go to S.Login. State sits in three
 * fields: the picked member, the PIN typed so far and the last error text. Pick resets the PIN and
 * the error, Key and PinPad both edit the same _pin, and Submit consumes it. The header shows
 * cafe, branch and device names, offline and demo badges, and a refresh button wired to
 * S.RefreshStaff.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

public class LoginScreen : PosComponent
{
    /// <summary>
    /// Null until a tile is clicked; while null, keys are ignored and the right side shows a hint
    /// instead of the PIN pad.
    /// </summary>
    private StaffMember? _picked;
    private string _pin = "";
    /// <summary>
    /// Text returned by the last login attempt; a non-null value is rendered as an error alert
    /// under the pad.
    /// </summary>
    private string? _error;
    private Microsoft.AspNetCore.Components.ElementReference _root;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // On first render the root div, made focusable by tabindex 0, takes focus so keydown
        // events reach Key without a click; any failure to focus is swallowed.
        if (first) { try { await _root.FocusAsync(); } catch { } }
    }

    /// <summary>
    /// Switching to another member discards any half-typed PIN and stale error, so neither carries
    /// over to a different person.
    /// </summary>
    private void Pick(StaffMember m)
    {
        _picked = m;
        _pin = "";
        _error = null;
    }

    /// <summary>
    /// Avatar letter is the first character after trimming, e.g. "  Ab" gives "A"; null or
    /// whitespace names fall back to a fixed placeholder character.
    /// </summary>
    private static string Initial(string? name)
        => string.IsNullOrWhiteSpace(name) ? "؟" : name.Trim()[..1];

    private async Task Submit()
    {
        // Needs a picked member and at least 4 characters, so Enter on a 3-digit PIN does nothing.
        if (_picked == null || _pin.Length < 4) return;
        _error = await S.Login(_picked.Id, _pin);
        // Cleared after every attempt, whether it succeeded or not, so a rejected PIN must be
        // typed again.
        _pin = "";
    }

    private async Task Key(KeyboardEventArgs e)
    {
        // Keyboard input is ignored while nothing is picked or while S.Busy is true.
        if (_picked == null || S.Busy) return;
        // Only single-character digit keys append, capped at 6: "12345" plus "6" gives "123456",
        // and a seventh digit is dropped. Backspace trims the last character and Enter runs
        // Submit.
        if (e.Key.Length == 1 && char.IsDigit(e.Key[0]) && _pin.Length < 6) _pin += e.Key;
        else if (e.Key == "Backspace" && _pin.Length > 0) _pin = _pin[..^1];
        else if (e.Key == "Enter") await Submit();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        builder.AddElementReferenceCapture(4, r => _root = r);

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "login-head");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cafe-name");
        builder.AddContent(10, S.Device?.Cafe.Name);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n            ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "muted");
        builder.AddContent(14, S.Device?.Branch.Name);
        builder.AddMarkupContent(15, " · ");
        builder.AddContent(16, S.Device?.Name);
        builder.CloseElement();
        builder.CloseElement();
        if (!S.Online)
            builder.AddMarkupContent(17, "<span class=\"badge amber\">بدون نت · الدخول لمن دخل قبل على هذا الجهاز</span>");
        if (S.Device?.Cafe.Demo ?? false)
            builder.AddMarkupContent(18, "<span class=\"badge amber\">نسخة تجريبية · الرمز 1234</span>");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn ghost");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, S.RefreshStaff));
        builder.AddAttribute(22, "disabled", S.Busy);
        builder.AddMarkupContent(23, "↻ تحديث");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n\r\n    ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "login-body");
        builder.OpenElement(27, "section");
        builder.AddAttribute(28, "class", "staff");
        builder.AddMarkupContent(29, "<h2>مين معنا؟</h2>");
        // With no staff the notice is shown, but the empty grid below is still emitted.
        if (S.Staff.Count == 0)
            builder.AddMarkupContent(30, "<div class=\"empty\"><p>ما فيه موظفين لهم رمز كاشير في هذا الفرع.</p>\r\n                    <p class=\"muted\">من لوحة التحكم: الإدارة ← المستخدمون، وحط لكل كاشير رمز من 4 إلى 6 أرقام.</p></div>");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "staff-grid");
        foreach (var m in S.Staff)
        {
            builder.OpenElement(33, "button");
            // The tile whose Id matches the picked member gets the "on" class, so highlighting
            // follows Id rather than object identity.
            builder.AddAttribute(34, "class", "staff-tile " + (m.Id == _picked?.Id ? "on" : ""));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(m)));
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "avatar");
            builder.AddContent(38, Initial(m.Name));
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                        ");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "staff-name");
            builder.AddContent(42, m.Name);
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                        ");
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "muted tiny");
            builder.AddContent(46, m.Role);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n\r\n        ");

        builder.OpenElement(48, "section");
        builder.AddAttribute(49, "class", "pin-side");
        if (_picked == null)
        {
            builder.AddMarkupContent(50, "<div class=\"pin-hint\"><div class=\"big-icon\">👤</div><p class=\"muted\">اختر اسمك ثم أدخل رمزك</p></div>");
        }
        else
        {
            builder.OpenElement(51, "h2");
            builder.AddContent(52, _picked.Name);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                ");
            builder.OpenComponent<PinPad>(54);
            builder.AddComponentParameter(55, "OnSubmit", EventCallback.Factory.Create(this, Submit));
            builder.AddComponentParameter(56, "Disabled", S.Busy);
            builder.AddComponentParameter(57, "Value", _pin);
            // Two-way binding: PinPad reports edits through ValueChanged into the same _pin the
            // keyboard path writes, and its OnSubmit goes through the same Submit guard.
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _pin = v));
            builder.CloseComponent();
            if (_error != null)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "alert error");
                builder.AddContent(61, _error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
