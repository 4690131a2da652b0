/*
 * Plays a browser beep whenever the session raises Alert. It subscribes in OnInitialized, calls
 * the JavaScript function gkBeep with 3 on each alert, and unsubscribes in Dispose.
 */
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Evvano.Pos.Ui.Components;

/// <summary>ينبّه بصوت مع كل تنبيه من الجلسة.</summary>
public class AlertSound : ComponentBase, IDisposable
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private PosSession S { get; set; } = null!;

    protected override void OnInitialized()
    {
        S.Alert += Ring;
    }

    private void Ring() => InvokeAsync(async () =>
    {
        try
        {
            await JS.InvokeVoidAsync("gkBeep", 3);
        }
        catch
        {
        }
    });

    public void Dispose() => S.Alert -= Ring;
}
