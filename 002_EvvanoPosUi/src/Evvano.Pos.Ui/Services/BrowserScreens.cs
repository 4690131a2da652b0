namespace Evvano.Pos.Ui.Services;

/// The kitchen/customer set lives apart from the main operator UI: each is a route on the same
/// process, handed to its device.
public class BrowserScreens : IScreenHost
{
    public string Link(PosScreen screen) => screen == PosScreen.Kitchen ? "kitchen" : "display";

    /// In a browser opening a screen is a navigation, and the route is all the host asks of a
    /// browser, so there is nothing to do here.
    public void Open(PosScreen screen)
    {
    }
}

/// Per-placement settings for the kitchen screen.
public class KitchenSettings
{
    public bool Enabled { get; set; } = false;
    public bool PrintTickets { get; set; } = false;
}
