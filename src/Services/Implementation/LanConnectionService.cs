using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.UI.Dispatching;
using Drametia.Infrastructure;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Conexiones persistentes: recibe solicitudes de conexión entrantes (para que la UI
/// decida aceptarlas o rechazarlas) y las inicia. Cada conexión abierta tiene un
/// canal TCP dedicado.
/// </summary>
public sealed class LanConnectionService : IAsyncDisposable
{
    /// <summary>Tiempo máximo de espera de la respuesta del destinatario.</summary>
    private const int ConnectResponseTimeoutSeconds = 45;

    private readonly LanIncomingListener _listener;
    private readonly DeviceIdentity _identity;
    private readonly IAuthService _auth;
    private readonly LanDiscoverySettings _settings;
    private readonly DispatcherQueue _uiQueue;
    private readonly ConcurrentDictionary<Guid, LanConnection> _connections = new();

    public LanConnectionService(
        LanIncomingListener listener,
        DeviceIdentity identity,
        IAuthService auth,
        AppSettings settings)
    {
        _listener = listener;
        _identity = identity;
        _auth = auth;
        _settings = settings.LanDiscovery;
        // Captured from the constructing thread and handed to every connection. It is null when
        // that thread has no dispatcher queue.
        _uiQueue = DispatcherQueue.GetForCurrentThread();

        _listener.ConnectRequested += OnConnectRequested;
    }

    /// <summary>
    /// Se emite cuando un par solicita conectar. La solicitud queda suspendida hasta
    /// que la vista llame <see cref="AcceptAsync"/> o <see cref="Reject"/> sobre ella.
    /// </summary>
    public event EventHandler<LanIncomingConnection>? ConnectRequested;

    /// <summary>Se emite cuando una conexión queda abierta (entrante o saliente).</summary>
    public event EventHandler<LanConnection>? ConnectionOpened;

    /// <summary>Se emite cuando una conexión se cierra por cualquier causa.</summary>
    public event EventHandler<LanConnection>? ConnectionClosed;

    /// <summary>Conexiones abiertas actualmente.</summary>
    public IReadOnlyList<LanConnection> ActiveConnections => _connections.Values.ToList();

    // ---- Envío directo un-solo-disparo (sin conexión previa) ----

    /// <summary>
    /// Envía un mensaje de texto suelto a <paramref name="ip"/>:<paramref name="tcpPort"/>
    /// sin abrir una conexión persistente.
    /// </summary>
    public async Task SendTextAsync(string ip, int tcpPort, string text,
        CancellationToken ct = default)
    {
        // Blank text sends nothing and never opens a socket.
        if (string.IsNullOrWhiteSpace(text)) return;

        var client = new TcpClient();
        try
        {
            // A malformed ip makes IPAddress.Parse throw inside this try, so it also surfaces as
            // the "not available" InvalidOperationException.
            await client.ConnectAsync(IPAddress.Parse(ip), tcpPort, ct);
        }
        catch (Exception ex)
        {
            // Nothing else owns the client yet, so it is disposed here before rethrowing.
            client.Dispose();
            AppLogger.Warn($"No se pudo enviar texto a {ip}:{tcpPort}: {ex.Message}");
            throw new InvalidOperationException($"El dispositivo no está disponible en la red ({ip}).", ex);
        }

        // From here the wire owns the client. Disposing the wire in the finally closes the socket
        // after the single message, even if the send fails.
        var wire = new LanWire(client);
        try
        {
            await wire.SendAsync(new LanMessage
            {
                Type = LanMessageType.Text,
                DeviceName = _identity.DeviceName,
                User = _auth.Username ?? string.Empty,
                TcpPort = _settings.TcpPort,
                Text = text,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            }, ct);
        }
        finally
        {
            await wire.DisposeAsync();
        }
    }

    /// <summary>
    /// Busca una conexión abierta con el par dado por su dirección IP, si existe.
    /// </summary>
    public LanConnection? FindByAddress(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return null;

        // An ip that does not parse is still compared as text below.
        IPAddress? parsed = IPAddress.TryParse(ip, out var addr) ? addr : null;

        foreach (var conn in _connections.Values)
        {
            if (conn.RemoteAddress == null)
                continue;
            if (parsed != null && conn.RemoteAddress.Equals(parsed))
                return conn;
            if (string.Equals(conn.RemoteAddress.ToString(), ip, StringComparison.OrdinalIgnoreCase))
                return conn;
        }
        return null;
    }

    // ---- Conexiones persistentes salientes ----

    /// <summary>
    /// Abre una conexión persistente con el par en <paramref name="ip"/>:<paramref name="tcpPort"/>.
    /// Espera la respuesta del destinatario: lanza <see cref="InvalidOperationException"/> si
    /// la rechaza, <see cref="TimeoutException"/> si no responde a tiempo y
    /// <see cref="OperationCanceledException"/> si se cancela.
    /// </summary>
    public async Task<LanConnection> ConnectAsync(string ip, int tcpPort, CancellationToken ct = default)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Parse(ip), tcpPort, ct);
        }
        catch (Exception ex)
        {
            client.Dispose();
            AppLogger.Warn($"No se pudo conectar con {ip}:{tcpPort}: {ex.Message}");
            throw new InvalidOperationException($"El dispositivo no está disponible en la red ({ip}).", ex);
        }

        var wire = new LanWire(client);
        var connectionId = Guid.NewGuid();
        // Continuations run asynchronously so the awaiting code does not run inline on the
        // read-loop thread that sets the result.
        var decision = new TaskCompletionSource<LanMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnMessage(object? s, LanMessage m)
        {
            // Only the first accept or reject counts. Any other message arriving during the
            // handshake is ignored.
            if (m.Type is LanMessageType.ConnectAccepted or LanMessageType.ConnectRejected)
                decision.TrySetResult(m);
        }

        // The handler is attached before the read loop starts, so a fast reply cannot be missed.
        wire.MessageReceived += OnMessage;
        wire.StartReadLoop();

        try
        {
            wire.Send(new LanMessage
            {
                Type = LanMessageType.Connect,
                ConnectionId = connectionId,
                DeviceName = _identity.DeviceName,
                User = _auth.Username ?? string.Empty,
                TcpPort = _settings.TcpPort,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
        }
        catch (Exception ex)
        {
            wire.MessageReceived -= OnMessage;
            await wire.DisposeAsync();
            throw new InvalidOperationException("No se pudo enviar la solicitud de conexión.", ex);
        }

        // Linked to the caller's token, so either the caller or the 45 s limit ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(ConnectResponseTimeoutSeconds));

        LanMessage result;
        try
        {
            result = await decision.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            wire.MessageReceived -= OnMessage;
            await wire.DisposeAsync();
            // Caller cancellation is rethrown as is. Only the internal limit turns into
            // TimeoutException.
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException("El destinatario no respondió a la solicitud de conexión.");
        }
        finally
        {
            // Detaches on every path so later messages never reach this handshake. A second
            // removal after the catch has no effect.
            wire.MessageReceived -= OnMessage;
        }

        // On rejection the wire is closed and the peer's Reason, if not blank, becomes the
        // exception message.
        if (result.Type == LanMessageType.ConnectRejected)
        {
            await wire.DisposeAsync();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Reason)
                ? "El destinatario rechazó la solicitud de conexión."
                : result.Reason);
        }

        var peerName = string.IsNullOrWhiteSpace(result.DeviceName) ? "Dispositivo" : result.DeviceName;
        // Records the port that was dialed, not the one the peer reports.
        return RegisterConnection(wire, connectionId, isInitiator: true, peerName, result.User ?? string.Empty, tcpPort);
    }

    /// <summary>
    /// Acepta una solicitud de conexión entrante como la decisión del usuario:
    /// confirma al solicitante y abre la conexión persistente.
    /// </summary>
    public async Task<LanConnection> AcceptAsync(LanIncomingConnection incoming)
    {
        try
        {
            incoming.Wire.Send(new LanMessage
            {
                Type = LanMessageType.ConnectAccepted,
                ConnectionId = incoming.ConnectionId,
                DeviceName = _identity.DeviceName,
                User = _auth.Username ?? string.Empty,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo notificar la aceptación de la conexión: " + ex.Message);
            await incoming.Wire.DisposeAsync();
            throw;
        }

        // A requester that sent no port (-1 or 0) is recorded with this device's own configured
        // TCP port.
        return RegisterConnection(incoming.Wire, incoming.ConnectionId, isInitiator: false,
            incoming.SenderName, incoming.SenderUser,
            remoteTcpPort: incoming.SenderTcpPort > 0 ? incoming.SenderTcpPort : _settings.TcpPort);
    }

    /// <summary>
    /// Rechaza una solicitud de conexión entrante como la decisión del usuario.
    /// </summary>
    public void Reject(LanIncomingConnection incoming,
        string reason = "El destinatario rechazó la solicitud de conexión.")
    {
        try
        {
            incoming.Wire.Send(new LanMessage
            {
                Type = LanMessageType.ConnectRejected,
                ConnectionId = incoming.ConnectionId,
                Reason = reason,
            });
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo notificar el rechazo de la conexión: " + ex.Message);
        }

        // Not awaited because Reject is synchronous. The rejection is sent first so it goes out
        // before the pipe closes.
        _ = incoming.Wire.DisposeAsync();
        AppLogger.Info($"Conexión rechazada: {incoming.SenderLabel}.");
    }

    // ---- Internos ----

    /// <summary>
    /// Registra una conexión ya aceptada (entrante o saliente) y arranca su lectura.
    /// </summary>
    private LanConnection RegisterConnection(LanWire wire, Guid connectionId, bool isInitiator,
        string peerName, string peerUser, int remoteTcpPort)
    {
        var connection = new LanConnection(wire, connectionId, isInitiator, peerName, peerUser,
            remoteTcpPort, _uiQueue);

        // The connection is stored before reading starts and before ConnectionOpened, so handlers
        // already find it in ActiveConnections.
        _connections[connectionId] = connection;
        connection.Closed += OnConnectionClosed;
        wire.StartReadLoop();

        AppLogger.Info($"Conexión persistente abierta con {peerName} ({(isInitiator ? "saliente" : "entrante")}).");
        ConnectionOpened?.Invoke(this, connection);
        return connection;
    }

    private void OnConnectionClosed(object? sender, EventArgs e)
    {
        if (sender is not LanConnection connection)
            return;
        // TryRemove makes a repeated close event harmless.
        _connections.TryRemove(connection.ConnectionId, out _);
        ConnectionClosed?.Invoke(this, connection);
    }

    private void OnConnectRequested(object? sender, LanIncomingConnection incoming)
        => ConnectRequested?.Invoke(this, incoming);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        _listener.ConnectRequested -= OnConnectRequested;
        // Iterates over a copy because closing can remove entries through OnConnectionClosed.
        foreach (var connection in _connections.Values.ToList())
        {
            // A failure closing one connection does not stop the rest from closing.
            try { await connection.CloseAsync(); } catch { }
        }
    }
}
