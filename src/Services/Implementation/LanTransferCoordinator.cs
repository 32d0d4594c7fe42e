using Drametia.Infrastructure;
using Drametia.ViewModels;

namespace Drametia.Services.Implementation;

/// <summary>
/// Atiende lo que llega por la red local: ofertas de archivos, textos y solicitudes de conexión
/// del <see cref="LanIncomingListener"/>, y las conexiones que abre <see cref="LanConnectionService"/>.
/// Es el equivalente LAN de <see cref="ServerDeviceCoordinator"/>; las ventanas y diálogos que abre
/// están en LanTransferCoordinator.Windows.cs (capa WinUI).
/// </summary>
public sealed partial class LanTransferCoordinator
{
    private readonly LanConnectionService _connections;
    private readonly IFileTransferService _transfer;
    private readonly DeviceIdentity _identity;
    private readonly IAuthService _auth;
    private readonly AppSettings _settings;

    public LanTransferCoordinator(
        LanIncomingListener listener,
        LanConnectionService connections,
        IFileTransferService transfer,
        DeviceIdentity identity,
        IAuthService auth,
        AppSettings settings)
    {
        _connections = connections;
        _transfer = transfer;
        _identity = identity;
        _auth = auth;
        _settings = settings;
        listener.OfferReceived += OnOfferReceived;
        listener.TextReceived += (_, text) => { _ = text.Wire.DisposeAsync(); ShowText(text); };
        _connections.ConnectRequested += (_, incoming) => ShowConnectRequest(incoming);
        _connections.ConnectionOpened += (_, connection) => ShowConnection(connection);
    }

    /// <summary>Oferta llegada de un par con el que ya hay una conexión abierta: la atiende su pestaña.</summary>
    public event EventHandler<LanFileOfferForConnection>? FileOfferForConnection;

    private void OnOfferReceived(object? sender, LanIncomingOffer offer)
    {
        var connection = offer.RemoteAddress is { } ip ? _connections.FindByAddress(ip.ToString()) : null;
        if (connection is not null && FileOfferForConnection is not null)
        {
            FileOfferForConnection.Invoke(this, new LanFileOfferForConnection(offer, connection));
            return;
        }

        if (_settings.Receive.AutoAccept)
        {
            _ = AcceptAsync(offer);
            return;
        }

        ShowOffer(offer);
    }

    private async Task AcceptAsync(LanIncomingOffer offer)
    {
        try
        {
            await offer.AcceptAsync(_transfer, _identity.DeviceName, _auth.Username ?? string.Empty, _settings.DownloadDirectory);
            NoticeCenter.Show($"Recibiendo {offer.Metadata.Files.Count} archivo(s) de {offer.SenderLabel}.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo aceptar la oferta LAN.", ex);
            NoticeCenter.Show("No se pudo iniciar la recepción: " + ex.Message);
        }
    }

    /// <summary>Pregunta al usuario si acepta la oferta (diálogo).</summary>
    partial void ShowOffer(LanIncomingOffer offer);

    /// <summary>Muestra un texto recibido (diálogo con copiar).</summary>
    partial void ShowText(LanIncomingText text);

    /// <summary>Abre AcceptConnectionWindow para la solicitud.</summary>
    partial void ShowConnectRequest(LanIncomingConnection incoming);

    /// <summary>Abre LanConnectionWindow para la conexión ya abierta.</summary>
    partial void ShowConnection(LanConnection connection);
}
