/*
 * Carries a progress snapshot for the UI and works out the remaining bytes and the fraction done
 * from the totals.
 */
namespace Drametia.Models;

/// <summary>UI-facing progress snapshot for a transfer.</summary>
public sealed class TransferProgress
{
    public long TotalBytes { get; set; }

    public long TransferredBytes { get; set; }

    public long CurrentSpeedBytesPerSec { get; set; }

    public long AverageSpeedBytesPerSec { get; set; }

    public long RemainingBytes => Math.Max(0, TotalBytes - TransferredBytes);

    /// <summary>
    /// Percent is a fraction rather than a percentage: 250 of 1000 bytes gives 0.25, and a zero
    /// total gives 0.
    /// </summary>
    public double Percent => TotalBytes > 0 ? (double)TransferredBytes / TotalBytes : 0;

    public TimeSpan Elapsed { get; set; }

    public TimeSpan? EstimatedRemaining { get; set; }

    public string CurrentFile { get; set; } = string.Empty;
}
