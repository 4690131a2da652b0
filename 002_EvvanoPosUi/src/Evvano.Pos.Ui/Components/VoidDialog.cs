using Evvano.Pos.Offline;
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>SKELETON</summary>
public class VoidDialog : PosComponent
{
    [Parameter, EditorRequired] public LocalSale Sale { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<LocalVoid> OnDone { get; set; }
}
