namespace Evvano.Pos.Cameras;

/// <summary>SKELETON</summary>
public static class RtspUrls
{
    public static bool Valid(string url) => throw new NotImplementedException();
    public static bool SupportsPlayback(string url) => throw new NotImplementedException();
    public static string? Playback(string liveUrl, DateTime localStart, DateTime utcStart, TimeSpan length) => throw new NotImplementedException();
}
