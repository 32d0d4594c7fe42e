namespace Drametia.Models;

/// <summary>What an instance announces about itself.</summary>
public sealed class DevicePresenceDto
{
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Tells apart instances that share one DeviceId; the two together form the CompositeId.
    /// </summary>
    public string InstanceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Logged-in user, empty if unknown.</summary>
    public string User { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    /// <summary>
    /// Port the peer listens on.
    /// </summary>
    public int TcpPort { get; set; }

    public string AppVersion { get; set; } = string.Empty;
}
