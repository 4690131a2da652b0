/*
 * Keeps the pairing form's cafe and code, prefills the cafe from S.Slug, and shows whatever S.Pair
 * returns as the error.
 */
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

public partial class PairScreen
{
    private string _cafe = "";
    private string _code = "";
    private string? _error;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        _cafe = S.Slug ?? "";
    }

    private async Task Submit()
    {
        // Clearing first drops any stale message while the call is awaited.
        _error = null;
        _error = await S.Pair(_cafe, _code);
    }
}
