using Evvano.Pos.Ui;
using Evvano.Pos.Ui.Services;

// The browser display-mode register: one PosSession for the whole process, so the kitchen
// (/kitchen) and customer (/display) screens, opened on any device, show this same till.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = Path.GetFullPath("src/pos-app"),
});
var config = builder.Configuration;
var dataDir = Path.Combine(builder.Environment.ContentRootPath, config["DataDir"] ?? "data");
var store = new JsonSettingsStore(Path.Combine(dataDir, "settings"));
var go2rtc = config["Go2RtcPath"];

builder.Services.AddSingleton<IScreenHost, BrowserScreens>();
builder.Services.AddSingleton<IAppUpdater, NoUpdater>();
builder.Services.AddSingleton(new PosSession(store, store, new NoPrinters(),
    new PosHostOptions(config["ServerTemplate"] ?? Evvano.Pos.Api.PosApi.DefaultServerTemplate,
        config["AppVersion"] ?? "1.0.0", dataDir),
    new CameraHostOptions(string.IsNullOrEmpty(go2rtc) ? null : Path.GetFullPath(go2rtc, builder.Environment.ContentRootPath))));
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.WebHost.UseStaticWebAssets();

var app = builder.Build();
app.UseStaticFiles();
app.UseAntiforgery();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
