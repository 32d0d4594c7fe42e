namespace Drametia.Protocol;

/// <summary>Tipo de mensaje de la red local (datagrama).</summary>
public enum LanMessageType
{
    /// <summary>
    /// Announce, Query and Bye handle discovery. Offer through Cancel negotiate a transfer. Connect
    /// through ConnectionClosed manage a direct connection and its messages.
    /// </summary>
    Announce,   // anuncio periódico
    Query,      // consulta: responder enseguida
    Bye,        // sale de la red local
    Offer,      // oferta de transferencia (con código y metadatos)
    Accept,     // oferta aceptada
    Reject,     // oferta rechazada
    Signal,     // señal WebRTC (SDP / ICE)
    Cancel,     // transferencia cancelada
    Connect,          // solicitud de conexión directa
    ConnectAccepted,  // conexión aceptada
    ConnectRejected,  // conexión rechazada
    Text,              // mensaje de texto suelto
    Chat,              // mensaje de chat
    ConnectionClosed   // conexión cerrada
}

/// <summary>Tipo de señal del saludo WebRTC (SDP y candidatos ICE).</summary>
public enum SignalType
{
    /// <summary>
    /// Description and Candidate carry SDP and ICE data; the others are control signals.
    /// </summary>
    Description,  // SDP offer/answer
    Candidate,    // candidato ICE
    Ready,        // listo
    Reject,       // rechazo
    Leave,        // el par salió de la sala
    Error         // mensaje de error
}
