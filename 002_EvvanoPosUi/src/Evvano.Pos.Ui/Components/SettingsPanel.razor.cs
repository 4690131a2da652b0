/*
 * Backs the settings component. Printer and kitchen settings are edited in private copies made on
 * initialisation. Saving passes fresh copies onward, so form edits change nothing until saved. The
 * camera section tests, adds and discovers through S.Cameras and reports outcomes in _camInfo.
 */
using Evvano.Pos.Cameras;
using Evvano.Pos.Printing;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>The register's settings: printer, kitchen, sync, menu, cameras and the device itself.
/// Each section edits a copy and saves it through the session.</summary>
public partial class SettingsPanel
{
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] private IScreenHost Screens { get; set; } = null!;
    [Inject] private IAppUpdater Updater { get; set; } = null!;

    /// <summary>
    /// Pairs each printer kind with the Arabic title shown in the picker.
    /// </summary>
    private static readonly (PrinterKind Kind, string Title)[] Kinds =
        [(PrinterKind.None, "بدون طابعة"), (PrinterKind.Network, "طابعة شبكة"), (PrinterKind.Windows, "طابعة النظام")];

    private PrinterSettings _printer = new();
    private KitchenSettings _kitchen = new();
    private string? _update;
    private bool _unpair;
    /// <summary>
    /// These camera form fields are cleared only after a successful add, so rejected input stays
    /// for editing.
    /// </summary>
    private string _camName = "";
    private string _camUrl = "";
    /// <summary>
    /// Holds the camera section's message: a test result, the error from Add, or the discovery
    /// outcome.
    /// </summary>
    private string? _camInfo;
    private List<DiscoveredCamera>? _found;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The kitchen flags default to false when S.Kitchen is null.
        _printer = Copy(S.Printer);
        _kitchen = new KitchenSettings { Enabled = S.Kitchen?.Enabled ?? false, PrintTickets = S.Kitchen?.PrintTickets ?? false };
    }

    /// <summary>
    /// Priority order: component missing, then the last error, then the running state.
    /// </summary>
    private string CamerasState => !S.Cameras.Available ? "مكوّن الكاميرات (go2rtc) غير موجود في البرنامج"
        : S.Cameras.LastError ?? (S.Cameras.Running ? "الكاميرات شغالة" : "تشتغل الكاميرات أول ما تضيف وحدة");

    private void SavePrinter() => S.SavePrinter(Copy(_printer));

    private static PrinterSettings Copy(PrinterSettings p) => new()
    {
        Kind = p.Kind, Name = p.Name, Host = p.Host?.Trim(), Port = p.Port, Paper = p.Paper,
        AutoPrint = p.AutoPrint, OpenDrawerOnCash = p.OpenDrawerOnCash,
    };

    private void SaveKitchen() =>
        S.SaveKitchen(new KitchenSettings { Enabled = _kitchen.Enabled, PrintTickets = _kitchen.PrintTickets });

    private async Task TestCamera() =>
        _camInfo = await S.Cameras.Test(_camUrl.Trim()) ? "الكاميرا ترد ✓" : "الكاميرا ما ردت على هذا الرابط";

    /// <summary>Test first, then add: a camera that does not answer yet is still added, with a warning.</summary>
    private async Task AddCamera()
    {
        // The URL is tested before adding. A non-null string from Add is shown as the error and
        // stops here; an unreachable camera is still added.
        var reachable = await S.Cameras.Test(_camUrl.Trim());
        _camInfo = S.Cameras.Add(_camName, _camUrl);
        if (_camInfo is not null) return;
        S.Say(reachable ? "أضيفت الكاميرا" : "أضيفت الكاميرا، لكنها ما ردت الحين. تأكد من الرابط والشبكة",
            reachable ? NoticeKind.Ok : NoticeKind.Warn);
        _camName = _camUrl = "";
    }

    private async Task Discover()
    {
        // Clears the old message. A failure shows the exception text instead of propagating.
        _camInfo = null;
        try
        {
            _found = await S.Cameras.Discover();
            if (_found.Count == 0) _camInfo = "ما لقينا كاميرات على الشبكة";
        }
        catch (Exception ex) { _camInfo = ex.Message; }
    }

    private async Task CheckUpdate()
    {
        // A null result means there is no update and gives a notice; any other string stays in
        // _update.
        _update = await Updater.CheckAndDownload();
        if (_update is null) S.Say("البرنامج على آخر إصدار");
    }

    /// <summary>Two taps: the first arms the button.</summary>
    private void Unpair()
    {
        // The first tap only arms the button; the second disarms it and unpairs.
        if (!_unpair) { _unpair = true; return; }
        _unpair = false;
        S.Unpair();
    }
}
