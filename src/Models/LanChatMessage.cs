using CommunityToolkit.Mvvm.ComponentModel;

namespace Drametia.Models;

/// <summary>One bubble in a chat.</summary>
public sealed partial class LanChatMessage : ObservableObject
{
    public bool IsMine { get; init; }

    public required string Sender { get; init; }

    public required string Text { get; init; }

    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Short local time (HH:mm) shown under the bubble.</summary>
    public string DisplayTime => Timestamp.ToLocalTime().ToString("HH:mm");
}
