/*
 * Tracks one file's send progress for data binding. Percent, the texts and the three end-state
 * flags are observable, and CanCancel, IsWaiting and IsInProgress are computed from them. Because
 * computed properties raise no notifications of their own, each change handler raises them for
 * every derived value that reads the changed property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Drametia.ViewModels;

public partial class SendFileProgressItemViewModel : ObservableObject
{
    public required string FileName { get; init; }

    public required string SizeText { get; init; }

    public required long TotalBytes { get; init; }

    public int FileIndex { get; set; }

    [ObservableProperty]
    public partial double Percent { get; set; }

    [ObservableProperty]
    public partial string ProgressText { get; set; } = "0 B / 0 B";

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Esperando";

    [ObservableProperty]
    public partial bool IsCompleted { get; set; }

    [ObservableProperty]
    public partial bool IsCancelled { get; set; }

    [ObservableProperty]
    public partial bool IsFailed { get; set; }

    /// <summary>
    /// Cancelling stays possible until the item is completed, cancelled or failed.
    /// </summary>
    public bool CanCancel => !IsCompleted && !IsCancelled && !IsFailed;

    /// <summary>
    /// Waiting means no progress yet and the initial status text still set; any positive Percent or
    /// any other status counts as in progress.
    /// </summary>
    public bool IsWaiting => CanCancel && Percent <= 0.0 && StatusText == "Esperando";

    public bool IsInProgress => CanCancel && !IsWaiting;

    partial void OnPercentChanged(double value)
    {
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsInProgress));
    }

    partial void OnStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsInProgress));
    }

    /// <summary>
    /// The end-state flags also change CanCancel, which both other derived values depend on.
    /// </summary>
    partial void OnIsCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsInProgress));
    }

    partial void OnIsCancelledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsInProgress));
    }

    partial void OnIsFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsInProgress));
    }
}
