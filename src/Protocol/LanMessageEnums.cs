using System.Text.Json.Serialization;
using Drametia.Models;

namespace Drametia.Protocol;

/// <summary>Typ der LAN-Datagram-Nachricht.</summary>
public enum LanMessageType
{
    Announce,   // periodische Ankündigung
    Query,      // Anfrage: bitte sofort antworten
    Bye,        // verlasse den LAN
    Offer,      // Transfer-Angebot (mit Code + Metadaten)
    Accept,     // Angebot angenommen
    Reject,     // Angebot abgelehnt
    Signal,     // WebRTC-Signal (SDP / ICE)
    Cancel,     // Transfer abgebrochen
    Connect,          // direkter Tunnel-Verbindungsaufbau
    ConnectAccepted,  // Verbindungsaufbau angenommen
    ConnectRejected,  // Verbindungsaufbau abgelehnt
    Text,              // Einzel-Sofortnachricht
    Chat,              // Chatroomnachricht
    ConnectionClosed   // Tunnel geschlossen
}

/// <summary>Signaltyp für WebRTC-Handshake (SDP + ICE Candidates).</summary>
public enum SignalType
{
    Description,  // SDP Offer/Answer
    Candidate,    // ICE Candidate
    Ready,        // Ready-Signal
    Reject,       // Ablehnung
    Leave,        // Peer hat den Raum verlassen
    Error         // Fehlermeldung
}
