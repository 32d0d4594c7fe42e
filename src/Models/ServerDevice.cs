namespace Drametia.Models;

/// <summary>A connected device as reported by the signalling server.</summary>
public sealed class ServerDevice
{
    /// <summary>Stable machine id.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Identifies one running instance on that machine.</summary>
    public required string InstanceId { get; init; }

    /// <summary>
    /// Settable, unlike LanDevice, so a connected device's details can be updated in place.
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Logged-in user. Mirrors <see cref="DevicePresenceDto.User"/>.</summary>
    public string User { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    /// <summary>Version this device reported on connect.</summary>
    public string AppVersion { get; set; } = string.Empty;

    public int TcpPort { get; set; }

    public DateTimeOffset LastSeenUtc { get; set; }

    /// <summary>
    /// Same format as LanDevice.CompositeId; one machine can report several instances.
    /// </summary>
    public string CompositeId => DeviceId + "#" + InstanceId;

    /// <summary>
    /// Only "android" and "ios" get a different glyph; every other value shares the fallback.
    /// </summary>
    public string PlatformGlyph => Platform switch
    {
        "android" => "\uE77B",
        "ios" => "\uE77B",
        "linux" => "\uE7F8",
        "macos" => "\uE7F8",
        _ => "\uE7F8"
    };

    /// <summary>
    /// Case-sensitive; unrecognised or empty platforms display as Windows.
    /// </summary>
    public string PlatformLabel => Platform switch
    {
        "android" => "Android",
        "ios" => "iOS",
        "linux" => "Linux",
        "macos" => "macOS",
        _ => "Windows"
    };

    /// <summary>
    /// DeviceName "lab" with User "u1" gives "lab · u1"; a blank user adds nothing.
    /// </summary>
    public string DisplayLabel =>
        DeviceName +
        (string.IsNullOrWhiteSpace(User) ? string.Empty : " · " + User);
}
