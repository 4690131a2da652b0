using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>
/// أساس مكوّنات الكاشير — تعيد رسم نفسها مع كل تغيير في الجلسة.
/// </summary>
public abstract class PosComponent : ComponentBase, IDisposable
{
    [Inject]
    protected PosSession S { get; set; } = null!;

    protected override void OnInitialized()
    {
        S.Changed += OnSessionChanged;
        base.OnInitialized();
    }

    /// <summary>
    /// Session events can arrive off the render thread, so re-rendering goes through InvokeAsync.
    /// </summary>
    protected virtual void OnSessionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Overrides must call base to unsubscribe.
    /// </summary>
    public virtual void Dispose() => S.Changed -= OnSessionChanged;
}
