using CommunityToolkit.Mvvm.ComponentModel;

namespace Drametia.Models;

/// <summary>
/// An app instance found on the local network.
/// <para>
/// Identified by <c>{DeviceId}#{InstanceId}</c>: several instances can share a device.
/// </para>
/// </summary>
public sealed partial class LanDevice : ObservableObject
{
    /// <summary>Stable machine id.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Per-process id so two instances on one machine are told apart.</summary>
    public required string InstanceId { get; init; }

    public required string DeviceName { get; init; }

    /// <summary>Mirrors <see cref="ServerDevice.User"/>.</summary>
    public required string User { get; init; }

    public required string Platform { get; init; }

    public required int TcpPort { get; init; }

    public required string IpAddress { get; init; }

    /// <summary>
    /// Generated property that raises change notifications, so bound views refresh when the device
    /// is seen again.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset LastSeenUtc { get; set; }

    /// <summary>
    /// Same format as ServerDevice.CompositeId; keep the two in step so they can be matched.
    /// </summary>
    public string CompositeId => DeviceId + "#" + InstanceId;

    /// <summary>
    /// Only "android" and "ios" get a different glyph; every other value, including unknown ones,
    /// shares the fallback.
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
    /// Matching is case-sensitive, and any unrecognised or empty platform is shown as Windows.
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
    /// DeviceName "lab" with User "u1" gives "lab · u1"; a blank user gives just "lab".
    /// </summary>
    public string DisplayLabel =>
        DeviceName +
        (string.IsNullOrWhiteSpace(User) ? string.Empty : " · " + User);

    /// <summary>Mirrors <see cref="ServerDevice.AppVersion"/>.</summary>
    public string AppVersion { get; init; } = string.Empty;
}
