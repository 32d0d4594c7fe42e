using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace Drametia.Services;

/// <summary>Checks whether the Drametia server answers.</summary>
public interface IServerStatusService
{
    /// <summary>Current health status.</summary>
    ServerHealthStatus Status { get; }

    /// <summary>Optional detail text for the current status.</summary>
    string? StatusText { get; }

    /// <summary>Raised when <see cref="Status"/> changes.</summary>
    event EventHandler? StatusChanged;

    /// <summary>Starts the periodic check.</summary>
    void Start();

    /// <summary>Checks immediately (network request).</summary>
    Task CheckNowAsync();
}
