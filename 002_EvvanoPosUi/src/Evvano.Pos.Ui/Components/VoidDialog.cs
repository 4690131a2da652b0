/*
 * Builds its markup by hand in BuildRenderTree with fixed sequence numbers. The reason comes from
 * the Reasons presets or free text, both writing _reason. The button stays disabled until the
 * trimmed reason reaches PosSession.MinReason and S is not busy. Confirm either calls Return
 * directly or sets _approve, which renders ApprovalDialog; that dialog's approval calls Return
 * with the approving staff member. Return raises OnDone only when S.VoidSale gives back a void.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Offline;
using Evvano.Pos.Printing;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>إرجاع فاتورة بسبب، وبموافقة مشرف إذا الكاشير ما عنده صلاحية الإلغاء.
/// يصدر إشعار دائن بنفس طريقة الدفع.</summary>
public class VoidDialog : PosComponent
{
    /// <summary>
    /// Supplies the invoice number, payment method and total shown in the dialog.
    /// </summary>
    [Parameter, EditorRequired] public LocalSale Sale { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<LocalVoid> OnDone { get; set; }

    private static readonly string[] ReasonOptions = ["العميل غيّر رأيه", "خطأ في الطلب", "ملاحظة على الجودة", "تأخر الطلب"];
    /// <summary>
    /// Shared by the preset picker and the text input, so whichever changed last wins.
    /// </summary>
    private string? _reason;
    private bool _approve;

    /// <summary>
    /// Length is counted after trimming, so "  ab " counts as 2.
    /// </summary>
    private bool ReasonOk => (_reason ?? "").Trim().Length >= PosSession.MinReason;

    /// <summary>
    /// While busy, Close does nothing, so the dialog cannot close mid-void.
    /// </summary>
    private Task Close() => S.Busy ? Task.CompletedTask : OnClose.InvokeAsync();

    private async Task Confirm()
    {
        if (!ReasonOk) return;
        // Without void permission, Confirm only shows the approval dialog; the return waits for
        // approval.
        if (!S.UserCanVoid) { _approve = true; return; }
        await Return(null);
    }

    private async Task Return(StaffMember? approver)
    {
        // The approval dialog is hidden before the await, so it closes whether or not the void
        // succeeds.
        _approve = false;
        var v = await S.VoidSale(Sale, _reason ?? "", approver);
        // A null result raises no OnDone and leaves the dialog open.
        if (v is not null) await OnDone.InvokeAsync(v);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "overlay");
        // A click on the overlay closes the dialog. The inner div stops propagation, so clicks
        // inside it do not reach the overlay.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "dialog");
        b.AddEventStopPropagationAttribute(5, "onclick", true);

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dialog-head");
        b.OpenElement(8, "h2");
        b.AddContent(9, "إرجاع الفاتورة " + Sale.InvoiceNo);
        b.CloseElement();
        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "x");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddContent(13, "✕");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "dialog-body");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "due");
        b.OpenElement(18, "span");
        b.AddAttribute(19, "class", "muted");
        b.AddContent(20, "المبلغ المرتجع · " + ReceiptRenderer.MethodAr(Sale.Method));
        b.CloseElement();
        b.OpenElement(21, "span");
        b.AddAttribute(22, "class", "due-amount ltr-num");
        b.AddContent(23, PosSession.Money(Sale.Total));
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(24, "<div class=\"group-name\">سبب الإرجاع</div>");
        b.OpenComponent<Reasons>(25);
        b.AddComponentParameter(26, "Options", ReasonOptions);
        b.AddComponentParameter(27, "Value", _reason);
        // A preset pick overwrites _reason, and the text box shows it on the next render.
        b.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string?>(this, v => _reason = v));
        b.CloseComponent();
        b.OpenElement(29, "input");
        b.AddAttribute(30, "class", "input mt");
        b.AddAttribute(31, "maxlength", "200");
        b.AddAttribute(32, "placeholder", "أو اكتب السبب");
        b.AddAttribute(33, "value", BindConverter.FormatValue(_reason));
        // SetUpdatesAttributeName marks value as updated by the element itself, completing the
        // manual two-way binding.
        b.AddAttribute(34, "oninput", EventCallback.Factory.CreateBinder(this, v => _reason = v, _reason));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        if (!S.UserCanVoid)
            b.AddMarkupContent(35, "<p class=\"muted tiny\">الإرجاع يحتاج موافقة مشرف برمزه.</p>");
        b.CloseElement();

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "dialog-foot");
        b.OpenElement(38, "button");
        b.AddAttribute(39, "class", "btn danger lg block");
        // Disabled while busy or until the reason is long enough.
        b.AddAttribute(40, "disabled", S.Busy || !ReasonOk);
        b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        b.AddContent(42, "↩ أرجع الفاتورة");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        // Rendered outside the overlay div, so clicks in the approval dialog never trigger the
        // overlay's close.
        if (_approve)
        {
            b.OpenComponent<ApprovalDialog>(43);
            b.AddComponentParameter(44, "What", "إلغاء فاتورة");
            b.AddComponentParameter(45, "OnApproved", EventCallback.Factory.Create<StaffMember>(this, Return));
            // Cancelling only hides the approval dialog; the reason is kept.
            b.AddComponentParameter(46, "OnCancel", EventCallback.Factory.Create(this, () => _approve = false));
            b.CloseComponent();
        }
    }
}
