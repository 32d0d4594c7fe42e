using System;
using System.Threading;
using System.Threading.Tasks;

namespace Drametia.Services;

/// <summary>
/// NotChecked is value 0, so a default status means no check has completed yet. ErrorMessage is
/// documented as set only with Error. CheckNowAsync reports failures through Error instead of
/// throwing, so callers read this status rather than catching exceptions.
/// </summary>
public enum UpdateCheckStatus { NotChecked, UpToDate, UpdateAvailable, Error }

/// <summary>Checks for and downloads app updates from the server.</summary>
public interface IUpdateService
{
    /// <summary>Result of the last check.</summary>
    UpdateCheckStatus Status { get; }

    /// <summary>Version string of the latest release, or null.</summary>
    string? LatestVersion { get; }

    /// <summary>Release notes of the latest release, or null.</summary>
    string? ReleaseNotes { get; }

    /// <summary>Error message when <see cref="Status"/> is Error, or null.</summary>
    string? ErrorMessage { get; }

    /// <summary>Raised after a check with the new state, possibly off the main thread.
    /// EVERY subscriber MUST self-marshal; do not raise only some states.</summary>
    event EventHandler? StateChanged;

    /// <summary>Checks the server for a newer version (never throws; sets Status instead).</summary>
    Task CheckNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the latest installer to a temp file.
    /// Throws on cancellation, on network/IO errors, and when the version
    /// details are missing. A successful call always returns a non-empty path.
    /// </summary>
    Task<string> DownloadAsync(IProgress<double>? progress, CancellationToken cancellationToken = default);

    /// <summary>Starts the downloaded installer silently and exits the app.
    /// Only meaningful from the packaged MSIX app (MSIX silent upgrade).</summary>
    void InstallAndRelaunch(string downloadedExe);
}
