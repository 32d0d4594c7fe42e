/*
 * One mutable message shape serves every message kind: Type is mandatory, and the other properties
 * are filled only as a given kind needs them, so unused reference fields stay null.
 */
using System;
using System.Text.Json.Serialization;

namespace Drametia.Protocol;

public sealed class LanMessage
{
    /// <summary>
    /// Because Type is marked required, object initializers must set it.
    /// </summary>
    public required LanMessageType Type { get; set; }
    public string? DeviceId { get; set; }
    public string? InstanceId { get; set; }
    public string? DeviceName { get; set; }
    public string? User { get; set; }
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// TcpPort is not nullable, so it reads 0 when unset.
    /// </summary>
    public int TcpPort { get; set; }
    public long Timestamp { get; set; }
    public TransferMetadataDto? Metadata { get; set; }
    public SignalDto? Signal { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
    public Guid? ConnectionId { get; set; }
    public string? Text { get; set; }
    public string? Pin { get; set; }
}
