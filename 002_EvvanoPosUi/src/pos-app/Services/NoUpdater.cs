namespace Evvano.Pos.Ui.Services;

/// <summary>المتصفح وضع العرض ما يحدّث نفسه — التحديث التلقائي بالموزّع.</summary>
public class NoUpdater : IAppUpdater
{
    public Task<string?> CheckAndDownload() => Task.FromResult<string?>(null);
    public void ApplyAndRestart() { }
}
