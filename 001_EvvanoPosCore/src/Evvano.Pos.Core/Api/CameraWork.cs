namespace Evvano.Pos.Api;

/// <summary>
/// What the capture agent needs: the camera offers and the snapshots.
/// </summary>
public record CameraWork(List<CameraOffer> Offers, List<string> Snaps);
