/*
 * Accepts TCP connections on the configured port on every local interface and reads one first
 * message per connection, with a 45-second limit. Depending on whether that message is Connect,
 * Text or Offer, it raises the matching event. StartAsync opens the socket and starts a background
 * accept loop. Stop cancels the shared token source, stops the socket so a pending accept ends,
 * and waits briefly for the loop. Each accepted client is handled on its own task, so a slow peer
 * never holds up the accept loop. When an event is raised, the LanWire goes to the subscriber; on
 * invalid input, timeout or a read error the listener disposes it itself.
 */
using System.Net.Sockets;
using Drametia.Infrastructure;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Listener TCP: acepta conexiones LAN entrantes de pares que envían una oferta,
/// piden conexión o mandan un texto. NO anuncia nada: solo espera.
/// </summary>
public sealed class LanIncomingListener : IAsyncDisposable
{
    private readonly LanDiscoverySettings _settings;
    private TcpListener? _listener;
    /// <summary>
    /// Doubles as the running flag: non-null means started, and both StartAsync and Stop key off
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    public event EventHandler<LanIncomingOffer>? OfferReceived;
    public event EventHandler<LanIncomingConnection>? ConnectRequested;
    public event EventHandler<LanIncomingText>? TextReceived;

    public LanIncomingListener(AppSettings settings)
    {
        _settings = settings.LanDiscovery;
    }

    public bool IsRunning => _cts is not null;

    public async Task StartAsync()
    {
        // A second StartAsync while already running does nothing.
        if (_cts is not null) return; // ya escuchando
        _cts = new CancellationTokenSource();
        try
        {
            // IPAddress.Any binds all local interfaces, so peers on any LAN adapter can reach the
            // port.
            _listener = new TcpListener(System.Net.IPAddress.Any, _settings.TcpPort);
            _listener.Start();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo abrir el listener TCP ({_settings.TcpPort}).", ex);
            // On a bind failure, such as the port already being in use, the token source is
            // discarded so IsRunning stays false and a later StartAsync can retry.
            _cts.Cancel(); _cts.Dispose(); _cts = null;
            return;
        }
        // The loop runs on the thread pool; StartAsync never awaits anything, so it completes
        // synchronously.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
        AppLogger.Info($"Listener de ofertas LAN activo en el puerto {_settings.TcpPort}.");
    }

    public void Stop()
    {
        var cts = _cts;
        if (cts is null) return;
        // Clearing the field first makes IsRunning false at once and makes a repeated Stop return
        // early.
        _cts = null;
        cts.Cancel();
        // Stopping the socket unblocks a pending AcceptTcpClientAsync, which then ends with
        // cancellation or ObjectDisposedException and breaks the loop.
        _listener?.Stop();
        // Waits at most 500 ms for the loop to finish, ignores any exception it ended with, and
        // disposes the token source either way.
        try { _acceptLoop?.Wait(500); } catch { /* ignorado */ }
        cts.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation or disposal ends the loop; a SocketException on one accept is only
                // logged and the loop keeps accepting.
                client = await _listener!.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                AppLogger.Debug("Error aceptando conexión LAN: " + ex.Message);
                continue;
            }

            // Fire-and-forget: no bloquea el accept loop por una negociación lenta o muerta.
            _ = Task.Run(() => HandleClientAsync(client));
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        var remoteEp = client.Client.RemoteEndPoint?.ToString() ?? "desconocido";
        AppLogger.Info("LAN Listener: conexión TCP entrante desde " + remoteEp);
        var wire = new LanWire(client);
        try
        {
            // Leer el primer mensaje con un timeout: sin él, ReadFirstAsync podría bloquear para siempre.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // The 45-second token covers only this first read; the wire handed to subscribers
            // carries no such limit.
            var first = await wire.ReadFirstAsync(timeout.Token);
            // A null result or any type other than Offer, Connect or Text closes the connection.
            if (first is null || first.Type is not (LanMessageType.Offer
                or LanMessageType.Connect or LanMessageType.Text))
            {
                AppLogger.Debug("LAN Listener: mensaje inválido o no esperado desde " + remoteEp);
                await wire.DisposeAsync();
                return;
            }
            AppLogger.Info($"LAN Listener: recibido {first.Type} desde {remoteEp}");

            if (first.Type == LanMessageType.Connect)
            {
                var connHandler = ConnectRequested;
                // With no ConnectRequested subscriber the method returns without raising anything.
                if (connHandler is null) return;
                connHandler(this, new LanIncomingConnection(
                    wire,
                    first.ConnectionId ?? Guid.NewGuid(),
                    string.IsNullOrWhiteSpace(first.DeviceName) ? "Dispositivo" : first.DeviceName,
                    first.User ?? string.Empty,
                    first.TcpPort > 0 && first.TcpPort <= 65535 ? first.TcpPort : -1));
                return;
            }

            if (first.Type == LanMessageType.Text)
            {
                // Mensaje de texto corto.
                var text = first.Text ?? string.Empty;
                // Empty or null text closes the connection without raising TextReceived.
                if (text.Length == 0) { await wire.DisposeAsync(); return; }
                var textHandler = TextReceived;
                if (textHandler is null) return;
                textHandler(this, new LanIncomingText(
                    wire,
                    string.IsNullOrWhiteSpace(first.DeviceName) ? "Dispositivo" : first.DeviceName,
                    first.User ?? string.Empty,
                    text));
                return;
            }

            // Only an Offer reaches this point, and an offer without metadata is dropped.
            if (first.Metadata is null)
            {
                AppLogger.Debug("LAN Listener: oferta sin metadatos desde " + remoteEp);
                await wire.DisposeAsync();
                return;
            }

            var meta = ToMetadata(first.Metadata);
            var deviceName = string.IsNullOrWhiteSpace(first.DeviceName) ? "Dispositivo" : first.DeviceName;
            var offer = new LanIncomingOffer(wire, meta, deviceName, first.User ?? string.Empty, first.Pin);
            var handler = OfferReceived;
            handler?.Invoke(this, offer);
            // El pipe sigue abierto: lo gestiona quien atiende la oferta.
        }
        catch (OperationCanceledException)
        {
            // The handler has no other token, so this cancellation comes from the 45-second
            // first-read timeout.
            AppLogger.Warn("LAN Listener: timeout esperando datos de " + remoteEp);
            await wire.DisposeAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("LAN Listener: error leyendo desde " + remoteEp + ": " + ex.Message);
            await wire.DisposeAsync();
        }
    }

    /// <summary>
    /// Copies the wire DTO into the model; FullPath is set empty because the DTO carries only
    /// relative path, file name and size.
    /// </summary>
    private static Models.TransferMetadata ToMetadata(TransferMetadataDto dto)
    {
        return new Models.TransferMetadata
        {
            TransferId = dto.TransferId,
            HumanCode = dto.HumanCode,
            ChunkSizeBytes = dto.ChunkSizeBytes,
            TotalBytes = dto.TotalBytes,
            TotalChunks = dto.TotalChunks,
            ProtocolVersion = dto.ProtocolVersion,
            CreatedAtUtc = dto.CreatedAtUtc,
            Files = dto.Files.Select(f => new Models.TransferFileInfo
            {
                RelativePath = f.RelativePath,
                FileName = f.FileName,
                FullPath = string.Empty,
                Size = f.Size
            }).ToList()
        };
    }
}
