using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using Evvano.Pos.CafeServer;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Evvano.Pos.Tests;

/// <summary>The cafe-server stand-in on a loopback port, started from the seed the README describes.</summary>
public sealed class Cafe : IAsyncDisposable
{
    readonly WebApplication _app;
    public int Port { get; }
    /// <summary>
    /// The doubled braces leave a literal {slug} in the template for the session to fill in.
    /// </summary>
    public string Template => $"http://127.0.0.1:{Port}/t/{{slug}}";
    public CafeState State => _app.Services.GetRequiredService<CafeState>();
    public Evvano.Pos.CafeServer.Cafe Demo => State.Cafe("demo")!;
    readonly HttpClient _panel;

    Cafe(WebApplication app)
    {
        _app = app;
        // Port 0 lets the OS pick a free port; the real port is read back from Urls once the app
        // has started.
        Port = new Uri(app.Urls.First()).Port;
        _panel = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/t/demo/panel/") };
    }

    /// <summary>
    /// Pass an earlier Port to bring the server back where existing registers still point.
    /// </summary>
    public static async Task<Cafe> Start(int port = 0)
    {
        var app = CafeServerApp.Build(["--urls", $"http://127.0.0.1:{port}", "--seed", Path.Combine(AppContext.BaseDirectory, "seed.json")]);
        await app.StartAsync();
        return new Cafe(app);
    }

    /// <summary>A panel-side call: place a pre-order or a booking, queue camera work, sign staff out...</summary>
    public async Task<JsonElement> Panel(string path, object? body = null)
    {
        // A null body posts with no content at all instead of a JSON null.
        using var res = body is null ? await _panel.PostAsync(path, null) : await _panel.PostAsJsonAsync(path, body);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async ValueTask DisposeAsync()
    {
        _panel.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>A register joined as Program.cs joins it: JSON settings and secrets, no system printers,
/// one PosSession over a data folder of its own.</summary>
public sealed class Register : IDisposable
{
    public string Dir { get; }
    public JsonSettingsStore Store { get; }
    public PosSession S { get; }

    public Register(string template, string? dir = null, CameraHostOptions? cameras = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("pos-").FullName;
        Store = new JsonSettingsStore(Path.Combine(Dir, "settings"));
        S = new PosSession(Store, Store, new NoPrinters(), new PosHostOptions(template, "test", Dir), cameras);
    }

    public static async Task<Register> Paired(Cafe cafe, CameraHostOptions? cameras = null)
    {
        var r = new Register(cafe.Template, cameras: cameras);
        // Pair and Login return null on success and an error message otherwise.
        Assert.Null(await r.S.Pair("demo", "123456"));
        return r;
    }

    /// <summary>Paired, signed in, with the shift open.</summary>
    public static async Task<Register> Selling(Cafe cafe, int user = 1, string pin = "1111", decimal opening = 100)
    {
        var r = await Paired(cafe);
        Assert.Null(await r.S.Login(user, pin));
        r.S.OpenShift(opening);
        return r;
    }

    /// <summary>Adds a product of the menu by name with its default options.</summary>
    public void Add(string name, int qty = 1)
    {
        var p = S.Catalog!.Categories.SelectMany(c => c.Products).First(p => p.Name == name);
        Assert.Null(S.Cart.Add(p, Evvano.Pos.Sales.Cart.Defaults(p), qty));
    }

    public BunitContext Ui()
    {
        var ctx = new BunitContext();
        // Loose mode makes JS interop calls without a setup return defaults instead of throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(S);
        ctx.Services.AddSingleton<IScreenHost, BrowserScreens>();
        ctx.Services.AddSingleton<IAppUpdater, NoUpdater>();
        return ctx;
    }

    public void Dispose()
    {
        S.Dispose();
        // Pooled SQLite connections keep files open; clearing the pools first lets the folder be
        // deleted. A delete that still fails is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public static class Wait
{
    /// <summary>Background loops (sync, live feed, cameras) get there on their own: wait for it.</summary>
    public static async Task Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that becomes true by the deadline
        // still passes.
        while (!done())
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out");
            await Task.Delay(50);
        }
    }
}
