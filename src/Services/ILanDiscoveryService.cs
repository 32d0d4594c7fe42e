using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Discovers PCs in the LAN that also run LanFileCopy via multicast DNS-like Datagram (UDP).
/// No cloud server is involved.
/// </summary>
public interface ILanDiscoveryService : IAsyncDisposable
{
    /// <summary>Whether the discovery is currently running.</summary>
    bool IsRunning { get; }

    /// <summary>True when announce messages are sent, false when only local Listen/Scan is active.</summary>
    bool AnnounceEnabled { get; set; }

    /// <summary>Observable list of discovered devices.</summary>
    ReadOnlyObservableCollection<LanDevice> Devices { get; }

    /// <summary>Current local TCP port used for the actual file transfer connection.</summary>
    int LocalTcpPort { get; }

    /// <summary>Event when a device no longer responds and is removed from the list.</summary>
    event EventHandler<LanDevice>? DeviceLost;

    /// <summary>Starts discovery.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Stops discovery and sends a Bye message.</summary>
    Task StopAsync();

    /// <summary>Immediately sends a Query message to trigger replies from other devices.</summary>
    void ScanNow();
}
