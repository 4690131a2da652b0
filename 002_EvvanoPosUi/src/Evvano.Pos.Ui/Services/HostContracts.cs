namespace Evvano.Pos.Ui.Services;

/// Secrets of this device (its token, the cameras with their passwords), one value a key.
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}

/// Plain settings saved by name (device, printer, kitchen).
public interface ISettingsStore
{
    T Load<T>(string name) where T : new();
    void Save<T>(string name, T value);
}

/// The host's own updater: a newer version downloaded, then applied with a restart.
public interface IAppUpdater
{
    Task<string?> CheckAndDownload();
    void ApplyAndRestart();
}

/// The extra screens beside the register.
public enum PosScreen { Kitchen, Display }

/// Opens the kitchen and customer screens in whatever way the host has.
public interface IScreenHost
{
    string Link(PosScreen screen);
    void Open(PosScreen screen);
}

/// Which screen the shell shows; Starting until the session has started.
public enum PosStage { Starting, Offline, Pair, Login, Sell }
