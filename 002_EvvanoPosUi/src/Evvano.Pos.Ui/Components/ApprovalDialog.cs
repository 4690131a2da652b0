/*
 * Modal in which a supervisor authorises an action named by What on behalf of the signed-in
 * cashier. The supervisor picks their name from S.Supervisors, which shows a PinPad. Submit sends
 * the chosen id and PIN to S.Approve, then either raises OnApproved with the returned staff member
 * or shows the returned error. Clicking the backdrop or the close button raises OnCancel unless
 * the session is busy. With no supervisors, only an explanatory message is rendered.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

public class ApprovalDialog : PosComponent
{
    /// <summary>ماذا يطلب الكاشير — "الخصم" أو "إلغاء فاتورة".</summary>
    [Parameter] public string What { get; set; } = "الخصم";
    /// <summary>وافق المدير — يرجع الموظف اللي وافق.</summary>
    [Parameter] public EventCallback<StaffMember> OnApproved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Two-way bound to the PinPad value; emptied after every approval attempt and whenever a
    /// supervisor is picked.
    /// </summary>
    private string _pin = "";
    /// <summary>
    /// The PIN pad is rendered only while this is set; with exactly one supervisor it is
    /// preselected at initialisation.
    /// </summary>
    private StaffMember? _picked;
    private string? _error;

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // المشرف الوحيد نختاره تلقائيًا — يكتب رمزه بس.
        if (S.Supervisors.Count == 1)
            _picked = S.Supervisors[0];
    }

    /// <summary>
    /// Switching supervisor discards the typed PIN and any earlier error, so a PIN typed for one
    /// person is not carried over to another.
    /// </summary>
    private void Pick(StaffMember m)
    {
        _picked = m;
        _pin = "";
        _error = null;
    }

    /// <summary>
    /// While a request is in flight, cancel clicks are ignored so the dialog stays open until
    /// approval finishes.
    /// </summary>
    private Task Cancel() => S.Busy ? Task.CompletedTask : OnCancel.InvokeAsync();

    private async Task Submit()
    {
        // Nothing is sent until a supervisor is chosen and the PIN has at least four characters;
        // for example, a three-character PIN returns silently.
        if (_picked is null || _pin.Length < 4)
            return;

        var (member, error) = await S.Approve(_picked.Id, _pin);
        // Cleared whether approval succeeds or fails, so a rejected attempt has to be retyped.
        _pin = "";

        if (member is null)
        {
            _error = error;
            return;
        }

        await OnApproved.InvokeAsync(member);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "overlay top");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog approve-dialog");
        // Stops clicks inside the dialog from bubbling to the backdrop, whose onclick would
        // otherwise cancel.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "dialog-head");
        builder.OpenElement(8, "h2");
        builder.AddMarkupContent(9, "موافقة مشرف · ");
        builder.AddContent(10, What);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "x");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddMarkupContent(15, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "dialog-body");

        // With no supervisors there is no chip or PIN pad, so the only way out is cancelling.
        if (S.Supervisors.Count == 0)
        {
            builder.AddMarkupContent(19,
                "<div class=\"empty\"><p>ما فيه مشرف أو مدير في هذا الفرع له رمز كاشير.</p>\n" +
                "<p class=\"muted\">من لوحة التحكم: الإدارة ← المستخدمون، أعط المشرف صلاحية «إلغاء فاتورة بعد البيع» ورمز كاشير.</p></div>");
        }
        else
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "muted");
            builder.AddContent(22, S.User?.Name);
            builder.AddMarkupContent(23, " ما عنده صلاحية ");
            builder.AddContent(24, What);
            builder.AddMarkupContent(25, ". خل المشرف يختار اسمه ويدخل رمزه.");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "chips");
            foreach (var m in S.Supervisors)
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                // The "on" class marks the chip whose id matches the picked supervisor.
                builder.AddAttribute(31, "class", "chip lg " + (m.Id == _picked?.Id ? "on" : ""));
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(m)));
                builder.AddContent(33, m.Name);
                builder.AddContent(34, " ");
                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "muted tiny");
                builder.AddContent(37, m.Role);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_picked is not null)
            {
                builder.OpenComponent<PinPad>(38);
                builder.AddComponentParameter(39, "OnSubmit", EventCallback.Factory.Create(this, Submit));
                // The pad is disabled while the session is busy, which blocks a second submit
                // during an approval.
                builder.AddComponentParameter(40, "Disabled", S.Busy);
                builder.AddComponentParameter(41, "SubmitText", "موافقة");
                builder.AddComponentParameter(42, "Value", _pin);
                // Only stores the typed value; submission happens through OnSubmit.
                builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
                builder.CloseComponent();
            }

            if (_error is not null)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "alert error");
                builder.AddContent(46, _error);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
