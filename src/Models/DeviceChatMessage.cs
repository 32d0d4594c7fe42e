namespace Drametia.Models;

/// <summary>A message sent by a device inside a chat room.</summary>
public sealed record DeviceChatMessage(string RoomId, ServerDevice Sender, string Text)
{
    /// <summary>
    /// Text is not checked here, so an empty chat message still counts as valid.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(RoomId) && Sender is not null;
}
