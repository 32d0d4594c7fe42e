using CommunityToolkit.Mvvm.ComponentModel;

namespace Drametia.ViewModels;

/// <summary>Una fila del historial de envíos o recepciones (un archivo de una transferencia).</summary>
public partial class HistoryItemViewModel : ObservableObject
{
    public string DirectionLabel { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other text fields, FileName has no empty default and may be null.
    /// </summary>
    public string? FileName { get; init; }
    public string SizeText { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public string HumanCode { get; init; } = string.Empty;

    /// <summary>False cuando el archivo ya no existe en disco.</summary>
    [ObservableProperty] private bool _isAvailable;
}
