/*
 * Shows the session's current notice and removes it either on a click or after a timer of 3.5 s
 * for Ok notices and 7 s for other kinds. Each notice with a new Id cancels the running timer and
 * starts a new one.
 */
using System.Threading;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Evvano.Pos.Ui.Components;

/// <summary>إشعار عابر في زاوية الشاشة للتأكيدات الخفيفة (إضافة/حفظ).
/// يُسمع من PosSession.Notice.</summary>
public class Toast : PosComponent
{
    private long _shown;
    private CancellationTokenSource? _cts;

    protected override void OnSessionChanged()
    {
        base.OnSessionChanged();
        var n = S.Notice;
        // Comparing Ids keeps unrelated session changes from restarting the timer for a notice
        // already on screen.
        if (n is null || n.Id == _shown) return;
        _shown = n.Id;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The continuation runs on the default scheduler and clears the notice by its captured Id;
        // a cancelled timer clears nothing.
        _ = Task.Delay(n.Kind == NoticeKind.Ok ? 3500 : 7000, _cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) S.ClearNotice(n.Id);
        }, TaskScheduler.Default);
    }

    public override void Dispose()
    {
        base.Dispose();
        // Cancels a pending timer so it does not fire after the component is gone.
        _cts?.Cancel();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var n = S.Notice;
        if (n is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast " + n.Kind.ToString().ToLowerInvariant());
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => S.ClearNotice(n.Id)));
        // Keying by Id makes a new notice render as a new element rather than reuse the old one.
        builder.SetKey(n.Id);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "toast-icon");
        builder.AddContent(5, n.Kind switch
        {
            NoticeKind.Ok => "✓",
            NoticeKind.Warn => "!",
            _ => "✕",
        });
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, n.Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}
