namespace Evvano.Pos.Cameras;

/// <summary>SKELETON</summary>
public static class Go2RtcConfig
{
    public static string Yaml(int apiPort, IEnumerable<CameraConfig> cameras) => throw new NotImplementedException();
}

/// <summary>SKELETON</summary>
public class Go2RtcClient(HttpClient http)
{
    public Task<bool> Alive() => throw new NotImplementedException();
    public Task<List<DiscoveredCamera>> Discover() => throw new NotImplementedException();
    public Task<byte[]?> Snapshot(string key, CancellationToken ct) => throw new NotImplementedException();
    public Task<byte[]?> Frame(string key, CancellationToken ct) => throw new NotImplementedException();
    public Task<byte[]?> Clip(string key, int seconds, CancellationToken ct) => throw new NotImplementedException();
    public Task AddStream(string name, string url, CancellationToken ct) => throw new NotImplementedException();
    public Task RemoveStream(string name) => throw new NotImplementedException();
    public Task<string> Answer(string stream, string sdpOffer, CancellationToken ct) => throw new NotImplementedException();
    public static Task<bool> Reachable(string rtspUrl, TimeSpan timeout) => throw new NotImplementedException();
}
