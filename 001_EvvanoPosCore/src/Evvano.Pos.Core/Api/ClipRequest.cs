namespace Evvano.Pos.Api;

/// <summary>Ask the capture agent to save a clip — forwarded to it.</summary>
public record ClipRequest(long Id, string Key, int Seconds,
    DateTime? At = null, int Pre = 0, bool Recording = false);
