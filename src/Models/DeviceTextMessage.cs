namespace Drametia.Models;

/// <summary>A short one-shot instant message pushed to another device.</summary>
public sealed record DeviceTextMessage(ServerDevice Sender, string Text)
{
    /// <summary>
    /// Unlike chat messages, blank text makes this invalid, and there is no room id.
    /// </summary>
    public bool IsValid => Sender is not null && !string.IsNullOrWhiteSpace(Text);
}
