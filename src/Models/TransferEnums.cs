/*
 * Enumerations that label a transfer's direction, the kind of link between its peers, and the
 * stages it passes through.
 */
namespace Drametia.Models;

public enum TransferDirection { Sending, Receiving }

public enum TransferConnectionKind
{
    None,
    P2P,
    Relay
}

public enum TransferState
{
    Preparing,
    WaitingForPeer,
    Negotiating,
    ConnectedP2P,
    ConnectedRelay,
    Transferring,
    Paused,
    Reconnecting,
    Verifying,
    Completed,
    Error,
    Cancelled
}
