// Sustituto (stand-in) de DataChannelDotnet: solo los tipos y miembros que usa WebRtcTransportService.
namespace DataChannelDotnet
{
    /// <summary>Utilidades de la biblioteca; el sustituto no tiene nada nativo que precargar.</summary>
    public static class RtcTools
    {
        public static void Preload() { }
    }
}

namespace DataChannelDotnet.Bindings
{
    public enum rtcTransportPolicy { RTC_TRANSPORT_POLICY_ALL, RTC_TRANSPORT_POLICY_RELAY }

    public enum rtcIceState { RTC_ICE_NEW, RTC_ICE_CHECKING, RTC_ICE_CONNECTED, RTC_ICE_COMPLETED, RTC_ICE_FAILED, RTC_ICE_DISCONNECTED, RTC_ICE_CLOSED }

    public enum rtcState { RTC_NEW, RTC_CONNECTING, RTC_CONNECTED, RTC_DISCONNECTED, RTC_FAILED, RTC_CLOSED }
}

namespace DataChannelDotnet.Data
{
    using DataChannelDotnet.Bindings;

    public enum RtcDescriptionType { Offer, Answer, Pranswer }

    public enum RtcDataChannelProtocol { Binary, Text }

    /// <summary>
    /// Nothing in the stub reads these settings; in libdatachannel they set the ICE servers, the
    /// message size limit, ICE over TCP and relay-only transport.
    /// </summary>
    public sealed class RtcPeerConfiguration
    {
        public List<string> IceServers { get; set; } = new();
        public int MaxMessageSize { get; set; }
        public bool EnableIceTcp { get; set; }
        public rtcTransportPolicy TransportPolicy { get; set; }
    }

    public sealed class RtcCreateDataChannelArgs
    {
        public string Label { get; set; } = string.Empty;
        public RtcDataChannelProtocol Protocol { get; set; }
    }

    public sealed class RtcDescription
    {
        public string Sdp { get; set; } = string.Empty;
        public RtcDescriptionType Type { get; set; }
    }

    public sealed class RtcCandidate
    {
        public string Content { get; set; } = string.Empty;
        public string? Mid { get; set; }
    }

    public struct RtcCandidatePair
    {
        public string? LocalCandidate { get; set; }
        public string? RemoteCandidate { get; set; }
    }
}

namespace DataChannelDotnet.Events
{
    public sealed class RtcBinaryReceivedEventArgs
    {
        public ReadOnlyMemory<byte> Data { get; init; }
    }
}
