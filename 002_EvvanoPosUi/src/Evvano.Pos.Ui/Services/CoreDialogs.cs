namespace Evvano.Pos.Ui.Services;

/// Where the runtime host speaks, which version the app reports, and where its data lives.
public record PosHostOptions(string ServerTemplate, string AppVersion, string DataDir);
