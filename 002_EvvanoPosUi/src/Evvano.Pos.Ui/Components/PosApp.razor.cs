/*
 * Calls S.Start on first initialization, but only while S.Stage is Starting.
 */
using Evvano.Pos.Ui.Services;

namespace Evvano.Pos.Ui.Components;

public partial class PosApp
{
    protected override async Task OnInitializedAsync()
    {
        if (S.Stage == PosStage.Starting)
            await S.Start();
    }
}
