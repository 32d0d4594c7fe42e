/*
 * Defines one signalling message that carries, depending on its type, optional SDP, candidate, Mid
 * or error fields.
 */
namespace Drametia.Protocol;

public sealed class SignalDto
{
    public SignalType Type { get; set; }

    public string? Sdp { get; set; }

    public string? SdpType { get; set; }

    public string? Candidate { get; set; }

    public string? Mid { get; set; }

    public string? Error { get; set; }
}
