using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Conexión persistente entre este dispositivo y un par: el canal de chat del
/// contacto. Registra los mensajes recibidos del par y permite enviar chat.
/// </summary>
public sealed class LanConnection : IAsyncDisposable
{
    private readonly LanWire _wire;
    private readonly DispatcherQueue _uiQueue;
    private int _closed;

    /// <summary>Mensajes de chat de la conexión, vinculables a una vista.</summary>
    public ObservableCollection<LanChatMessage> Messages { get; } = new();

    internal LanConnection(LanWire wire, Guid connectionId, bool isInitiator,
        string peerName, string peerUser, int remoteTcpPort, DispatcherQueue uiQueue)
    {
        _wire = wire;
        _uiQueue = uiQueue;
        ConnectionId = connectionId;
        IsInitiator = isInitiator;
        PeerName = peerName;
        PeerUser = peerUser;
        RemoteAddress = wire.RemoteAddress;
        RemoteTcpPort = remoteTcpPort;
        OpenedAtUtc = DateTimeOffset.UtcNow;

        // Every field is assigned before subscribing, so a message arriving at once sees complete
        // state.
        _wire.MessageReceived += OnWireMessage;
        _wire.ConnectionClosed += OnWireConnectionClosed;
    }

    /// <summary>Identificador de la conexión, único en este dispositivo.</summary>
    public Guid ConnectionId { get; }

    /// <summary>True si esta instancia es la que solicitó la conexión.</summary>
    public bool IsInitiator { get; }

    /// <summary>Nombre del dispositivo con el que se está conectado.</summary>
    public string PeerName { get; }

    /// <summary>Usuario de Drametia del par, cuando el par envió uno.</summary>
    public string PeerUser { get; }

    /// <summary>Nombre para mostrar del par: "Dispositivo (usuario)" o el nombre del dispositivo.</summary>
    public string PeerLabel =>
        string.IsNullOrWhiteSpace(PeerUser) ? PeerName : $"{PeerName} ({PeerUser})";

    /// <summary>Dirección remota de la conexión.</summary>
    public System.Net.IPAddress RemoteAddress { get; }

    /// <summary>Puerto TCP anunciado por el par en el handshake (para reabrir la conexión).</summary>
    public int RemoteTcpPort { get; }

    /// <summary>Instante UTC en que se abrió la conexión.</summary>
    public DateTimeOffset OpenedAtUtc { get; }

    /// <summary>True mientras la conexión permanezca abierta.</summary>
    public bool IsOpen => Volatile.Read(ref _closed) == 0;

    /// <summary>Se emite cuando la conexión se cierra por cualquier causa.</summary>
    public event EventHandler? Closed;

    /// <summary>Envía un mensaje de chat al par por su TCP dedicado (fire-and-forget).</summary>
    public void SendChat(string text)
    {
        _wire.Send(new LanMessage
        {
            Type = LanMessageType.Chat,
            ConnectionId = ConnectionId,
            Text = text,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        });
    }

    /// <summary>Envía un mensaje de chat al par por su TCP dedicado (esperable).</summary>
    public Task SendChatAsync(string text, CancellationToken ct = default)
    {
        return _wire.SendAsync(new LanMessage
        {
            Type = LanMessageType.Chat,
            ConnectionId = ConnectionId,
            Text = text,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }, ct);
    }

    private void OnWireMessage(object? sender, LanMessage msg)
    {
        // Messages with no ConnectionId are accepted; only a different id is dropped.
        if (msg.ConnectionId.HasValue && msg.ConnectionId.Value != ConnectionId)
            return;

        switch (msg.Type)
        {
            case LanMessageType.Chat:
                if (string.IsNullOrWhiteSpace(msg.Text))
                    return;
                var chat = new LanChatMessage
                {
                    IsMine = false,
                    Sender = PeerLabel,
                    Text = msg.Text,
                    Timestamp = DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, msg.Timestamp)).ToLocalTime(),
                };
                OnUi(() => Messages.Add(chat));
                break;
            case LanMessageType.ConnectionClosed:
                Close();
                break;
        }
    }

    private void OnWireConnectionClosed(object? sender, EventArgs e) => Close();

    /// <summary>Cierra la conexión notificando al par.</summary>
    public async ValueTask CloseAsync()
    {
        // Only the first of CloseAsync, Close or DisposeAsync gets past this flag, so the wire is
        // disposed and Closed is raised at most once.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;

        try
        {
            // The peer is notified before the wire is disposed; if sending fails, the failure is
            // only logged and the local close still completes.
            _wire.Send(new LanMessage
            {
                Type = LanMessageType.ConnectionClosed,
                ConnectionId = ConnectionId,
            });
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo notificar el cierre de la conexión: " + ex.Message);
        }

        // Unsubscribes before disposing so a closing wire cannot call back into this instance.
        DetachWire();
        await _wire.DisposeAsync();
        // Raised on the caller's thread, which need not be the UI thread.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    // Cierre iniciado por el par: se actualiza el estado sin responder.
    private void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        DetachWire();
        // Runs from a wire event handler that cannot await, so disposal continues in the
        // background. No ConnectionClosed is sent back to the peer.
        _ = _wire.DisposeAsync();
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => CloseAsync();

    private void DetachWire()
    {
        _wire.MessageReceived -= OnWireMessage;
        _wire.ConnectionClosed -= OnWireConnectionClosed;
    }

    private void OnUi(Action action)
    {
        // Messages is bound to a view, so it is changed on the UI thread: inline when already
        // there or when there is no queue, otherwise enqueued.
        if (_uiQueue == null || _uiQueue.HasThreadAccess)
            action();
        else
            _uiQueue.TryEnqueue(() => action());
    }
}
