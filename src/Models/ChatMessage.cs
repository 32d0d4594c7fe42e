using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Drametia.Models;

/// <summary>One bubble in a transfer chat.</summary>
public sealed partial class ChatMessage : ObservableObject
{
    public bool IsMine { get; init; }

    public required string SenderName { get; init; }

    public required string Text { get; init; }

    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Short local time (HH:mm) shown under the bubble.</summary>
    public string DisplayTime => Timestamp.ToLocalTime().ToString("HH:mm");

    /// <summary>Los mensajes propios van a la derecha; los del par, a la izquierda.</summary>
    public HorizontalAlignment Alignment => IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>
    /// A new brush is created on every read. Own bubbles use the coloured fill with white text, and
    /// peer bubbles light grey with black text, so this and TextBrush must change together.
    /// </summary>
    public Brush BubbleBrush => new SolidColorBrush(IsMine ? Windows.UI.Color.FromArgb(255, 0, 103, 192) : Windows.UI.Color.FromArgb(255, 230, 230, 230));

    public Brush NameBrush => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120));

    public Brush TextBrush => new SolidColorBrush(IsMine ? Windows.UI.Color.FromArgb(255, 255, 255, 255) : Windows.UI.Color.FromArgb(255, 0, 0, 0));
}
