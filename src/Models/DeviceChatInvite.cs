namespace Drametia.Models;

/// <summary>An incoming request from another device to open a chat.</summary>
public sealed record DeviceChatInvite(string RoomId, ServerDevice Peer)
{
    /// <summary>
    /// A blank or whitespace RoomId, or a null Peer, makes the invite invalid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(RoomId) && Peer is not null;
}
