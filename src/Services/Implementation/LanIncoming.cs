using System.Net;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>Oferta de archivos recibida por el listener LAN; el pipe sigue abierto hasta aceptarla o rechazarla.</summary>
public sealed class LanIncomingOffer
{
    /// <summary>
    /// The offer holds the wire open. Either AcceptAsync or Reject must be called, or the sender's
    /// pipe stays open.
    /// </summary>
    internal LanIncomingOffer(LanWire wire, TransferMetadata metadata, string senderName, string senderUser, string? pin)
    {
        Wire = wire;
        Metadata = metadata;
        SenderName = senderName;
        SenderUser = senderUser;
        Pin = pin;
    }

    internal LanWire Wire { get; }
    public TransferMetadata Metadata { get; }
    public string SenderName { get; }
    public string SenderUser { get; }
    /// <summary>PIN que el emisor adjuntó a la oferta, si lo hay.</summary>
    public string? Pin { get; }
    public IPAddress? RemoteAddress => Wire.RemoteAddress;
    /// <summary>
    /// "PC-1" with an empty user gives "PC-1". With user "u1" it gives "PC-1 (u1)".
    /// </summary>
    public string SenderLabel => string.IsNullOrWhiteSpace(SenderUser) ? SenderName : $"{SenderName} ({SenderUser})";

    /// <summary>Señalización del receptor sobre el mismo pipe de la oferta.</summary>
    public LanSignalingService CreateResponderSignaling(string receiverName, string receiverUser) =>
        LanSignalingService.CreateResponder(Wire,
            new TransferJoinResult(Metadata.TransferId, Metadata.HumanCode, Metadata, Metadata.TransferId.ToString("N")),
            receiverName, receiverUser);

    /// <summary>Acepta la oferta y empieza a recibir por este pipe.</summary>
    public async Task<TransferSession> AcceptAsync(IFileTransferService transfer, string receiverName, string receiverUser, string? downloadDirectory)
    {
        // Accept is sent before the responder signaling is created on the same wire.
        // CancellationToken.None means neither step can be cancelled.
        await Wire.SendAsync(new LanMessage { Type = LanMessageType.Accept }, CancellationToken.None);
        var responder = CreateResponderSignaling(receiverName, receiverUser);
        // A blank download directory is passed as null.
        return await transfer.StartReceiveAsync(Metadata.HumanCode, CancellationToken.None, responder,
            string.IsNullOrWhiteSpace(downloadDirectory) ? null : downloadDirectory);
    }

    /// <summary>Rechaza la oferta y cierra el pipe.</summary>
    public void Reject(string reason = "Rechazado por el destinatario.")
    {
        // A failed rejection notice is only logged. The wire is closed anyway.
        try { Wire.Send(new LanMessage { Type = LanMessageType.Reject, Reason = reason }); }
        catch (Exception ex) { AppLogger.Debug("No se pudo notificar el rechazo: " + ex.Message); }
        // Disposal is not awaited because Reject is synchronous.
        _ = Wire.DisposeAsync();
    }
}

/// <summary>Solicitud de conexión persistente recibida por el listener LAN.</summary>
public sealed class LanIncomingConnection
{
    internal LanIncomingConnection(LanWire wire, Guid connectionId, string senderName, string senderUser, int senderTcpPort)
    {
        Wire = wire;
        ConnectionId = connectionId;
        SenderName = senderName;
        SenderUser = senderUser;
        SenderTcpPort = senderTcpPort;
    }

    internal LanWire Wire { get; }
    public Guid ConnectionId { get; }
    public string SenderName { get; }
    public string SenderUser { get; }
    /// <summary>Puerto TCP del solicitante, o -1 si no lo envió.</summary>
    public int SenderTcpPort { get; }
    public IPAddress? RemoteAddress => Wire.RemoteAddress;
    public string SenderLabel => string.IsNullOrWhiteSpace(SenderUser) ? SenderName : $"{SenderName} ({SenderUser})";
}

/// <summary>Texto corto recibido por el listener LAN.</summary>
public sealed class LanIncomingText
{
    internal LanIncomingText(LanWire wire, string senderName, string senderUser, string text)
    {
        Wire = wire;
        SenderName = senderName;
        SenderUser = senderUser;
        Text = text;
    }

    internal LanWire Wire { get; }
    public string SenderName { get; }
    public string SenderUser { get; }
    public string Text { get; }
    public string SenderLabel => string.IsNullOrWhiteSpace(SenderUser) ? SenderName : $"{SenderName} ({SenderUser})";
}
