using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>SKELETON</summary>
public class SettingsPanel : PosComponent
{
    [Parameter] public EventCallback OnClose { get; set; }
}
