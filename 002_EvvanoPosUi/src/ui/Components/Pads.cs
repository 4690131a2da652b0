using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>SKELETON</summary>
public class NumPad : ComponentBase
{
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public int Max { get; set; } = 10;
}

/// <summary>SKELETON</summary>
public class PinPad : ComponentBase
{
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback OnSubmit { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string SubmitText { get; set; } = "دخول";
}
