using System;

namespace Evvano.Pos.Cameras;

/// <summary>A camera discovered on the LAN.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Host">IP address or hostname.</param>
/// <param name="Url">Suggested snapshot URL.</param>
public record DiscoveredCamera(string Name, string Host, string Url);

/// <summary>Camera error.</summary>
public class CameraException(string m) : Exception(m);
