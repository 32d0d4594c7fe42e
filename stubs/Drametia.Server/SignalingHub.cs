// Sustituto (stand-in) del servidor de Drametia: hub SignalR de transferencias por código y de presencia
// entre los dispositivos de un mismo usuario. Todo el estado vive en memoria.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Drametia.Server;

public sealed record Presence(string DeviceId, string InstanceId, string DeviceName, string User, string Platform, int TcpPort, string AppVersion)
{
    public string CompositeId => DeviceId + "#" + InstanceId;
}

public sealed class Transfer
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    public required JsonElement Metadata { get; init; }
    public required string CreatorConnection { get; init; }
    public string? JoinerConnection { get; set; }

    public string? Other(string connectionId) =>
        connectionId == CreatorConnection ? JoinerConnection : connectionId == JoinerConnection ? CreatorConnection : null;
}

public sealed class HubState
{
    public ConcurrentDictionary<Guid, Transfer> Transfers { get; } = new();
    public ConcurrentDictionary<string, (string User, Presence Presence)> Devices { get; } = new();
    public ConcurrentDictionary<string, string> ChatRooms { get; } = new(); // sala -> usuario dueño
}

public sealed class SignalingHub(HubState state) : Hub
{
    private string User => Context.User!.Identity!.Name!;

    // ---- Transferencias por código ----

    public async Task CreateTransfer(Guid transferId, string code, JsonElement metadata)
    {
        state.Transfers[transferId] = new Transfer { Id = transferId, Code = Normalize(code), Metadata = metadata, CreatorConnection = Context.ConnectionId };
        await Clients.Caller.SendAsync("OnCreated", transferId, Normalize(code));
    }

    public JsonElement GetTransferInfo(string code) => Find(code).Metadata;

    public async Task Join(string code)
    {
        var transfer = Find(code);
        lock (transfer)
        {
            if (transfer.JoinerConnection is not null && transfer.JoinerConnection != Context.ConnectionId)
                throw new HubException("Otro dispositivo ya se unió a esta transferencia.");
            transfer.JoinerConnection = Context.ConnectionId;
        }
        await Clients.Caller.SendAsync("OnTransferInfo", transfer.Id, transfer.Code, transfer.Metadata, transfer.Id.ToString("N"));
        await Clients.Client(transfer.CreatorConnection).SendAsync("OnJoined", transfer.Id);
    }

    public async Task Signal(Guid transferId, JsonElement signal)
    {
        if (state.Transfers.TryGetValue(transferId, out var transfer) && transfer.Other(Context.ConnectionId) is { } other)
            await Clients.Client(other).SendAsync("OnSignal", transferId, signal);
    }

    public async Task Leave(Guid transferId)
    {
        if (state.Transfers.TryRemove(transferId, out var transfer) && transfer.Other(Context.ConnectionId) is { } other)
            await Clients.Client(other).SendAsync("OnSignal", transferId, new { type = 4 /* SignalType.Leave */ });
    }

    private Transfer Find(string code) =>
        state.Transfers.Values.FirstOrDefault(t => t.Code == Normalize(code))
        ?? throw new HubException("El código no existe o ya caducó.");

    private static string Normalize(string code) => code.Trim().ToUpperInvariant();

    // ---- Presencia entre dispositivos del mismo usuario ----

    public async Task AnnouncePresence(Presence presence)
    {
        state.Devices[Context.ConnectionId] = (User, presence with { User = User });
        await Clients.Clients(SameUser(excludeSelf: true)).SendAsync("DeviceAppeared", presence with { User = User });
    }

    public List<Presence> GetOnlineDevices() =>
        state.Devices.Where(d => d.Key != Context.ConnectionId && d.Value.User == User).Select(d => d.Value.Presence).ToList();

    public async Task<bool> InviteTransfer(string targetComposite, Guid transferId, string code, JsonElement metadata, Presence sender)
    {
        if (Target(targetComposite) is not { } target) return false;
        await Clients.Client(target).SendAsync("OnTransferInvite", transferId, code, metadata, sender with { User = User });
        return true;
    }

    public async Task<bool> SendTextTo(string targetComposite, Presence sender, string text)
    {
        if (Target(targetComposite) is not { } target) return false;
        await Clients.Client(target).SendAsync("OnTextFrom", sender with { User = User }, text);
        return true;
    }

    public async Task<string> StartChat(string targetComposite, Presence sender)
    {
        var target = Target(targetComposite) ?? throw new HubException("El dispositivo ya no está conectado.");
        var roomId = Guid.NewGuid().ToString("N");
        state.ChatRooms[roomId] = User;
        await Groups.AddToGroupAsync(Context.ConnectionId, roomId);
        await Clients.Client(target).SendAsync("OnChatInvite", roomId, sender with { User = User });
        return roomId;
    }

    public async Task JoinChat(string roomId)
    {
        if (!state.ChatRooms.TryGetValue(roomId, out var owner) || owner != User) throw new HubException("La sala de chat no existe.");
        await Groups.AddToGroupAsync(Context.ConnectionId, roomId);
    }

    public async Task SendChat(string roomId, string text)
    {
        if (!state.ChatRooms.TryGetValue(roomId, out var owner) || owner != User) throw new HubException("La sala de chat no existe.");
        if (!state.Devices.TryGetValue(Context.ConnectionId, out var me)) throw new HubException("Anuncia primero tu presencia.");
        await Clients.OthersInGroup(roomId).SendAsync("OnChatMessage", roomId, me.Presence, text);
    }

    private string? Target(string composite) =>
        state.Devices.FirstOrDefault(d => d.Value.User == User && d.Value.Presence.CompositeId == composite).Key;

    private IReadOnlyList<string> SameUser(bool excludeSelf) =>
        state.Devices.Where(d => d.Value.User == User && !(excludeSelf && d.Key == Context.ConnectionId)).Select(d => d.Key).ToList();

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.Devices.TryRemove(Context.ConnectionId, out var gone))
            await Clients.Clients(SameUser(excludeSelf: true)).SendAsync("DeviceGone", gone.Presence.CompositeId);
        foreach (var transfer in state.Transfers.Values.Where(t => t.Other(Context.ConnectionId) is not null || t.CreatorConnection == Context.ConnectionId).ToList())
        {
            state.Transfers.TryRemove(transfer.Id, out _);
            if (transfer.Other(Context.ConnectionId) is { } other)
                await Clients.Client(other).SendAsync("OnSignal", transfer.Id, new { type = 4 /* SignalType.Leave */ });
        }
        await base.OnDisconnectedAsync(exception);
    }
}
