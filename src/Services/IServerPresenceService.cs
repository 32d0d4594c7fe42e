using System;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drametia.Models;

namespace Drametia.Services;

/// <summary>
/// Online devices of the logged-in user via the server, plus short calls between them.
/// </summary>
public interface IServerPresenceService : IAsyncDisposable
{
    /// <summary>Whether the presence connection is open.</summary>
    bool IsRunning { get; }

    /// <summary>Observable list of the user's other online devices.</summary>
    ReadOnlyObservableCollection<ServerDevice> Devices { get; }

    /// <summary>Raised when another device calls this device for a transfer.</summary>
    event EventHandler<TransferInvite>? TransferInviteReceived;

    /// <summary>Raised when a short message arrives from another device.</summary>
    event EventHandler<DeviceTextMessage>? TextReceived;

    /// <summary>Raised when a device starts a chat.</summary>
    event EventHandler<DeviceChatInvite>? ChatInviteReceived;

    /// <summary>Raised when a chat message arrives.</summary>
    event EventHandler<DeviceChatMessage>? ChatMessageReceived;

    /// <summary>Connects to the server and registers this device once signed in.</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Disconnects from the server.</summary>
    Task StopAsync();

    /// <summary>Invites another device of the user to a transfer (false when that device is offline).</summary>
    Task<bool> InviteTransferAsync(ServerDevice target, Guid transferId, string code, TransferMetadata metadata);

    /// <summary>Sends a short message to another logged-in device (false when that device is offline).</summary>
    Task<bool> SendTextToAsync(ServerDevice target, string text);

    /// <summary>Starts a chat with another logged-in device and returns the room ID.</summary>
    Task<string?> StartChatAsync(ServerDevice target);

    /// <summary>Joins a chat room.</summary>
    Task JoinChatAsync(string roomId);

    /// <summary>Sends a message to a chat room.</summary>
    Task SendChatAsync(string roomId, string text);
}
