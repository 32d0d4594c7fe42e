/*
 * View-model rows for LAN transfers. An outgoing row wraps the sending session. An incoming row
 * wraps a received offer and, once reception starts, the session receiving it. Neither row polls
 * on its own: the view's timer calls UpdateTimer, which builds the status through
 * LanTransferProgress.Describe and raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Drametia.Models;
using Drametia.Services.Implementation;

namespace Drametia.ViewModels;

/// <summary>Envío hecho por una conexión LAN, con su progreso.</summary>
public sealed partial class OutgoingTransferItem : ObservableObject
{
    public OutgoingTransferItem(TransferSession session, string target)
    {
        Session = session;
        Target = target;
        // Runs once here so StatusText has a value before the first timer tick.
        UpdateTimer();
    }

    public TransferSession Session { get; }
    public string Target { get; }
    /// <summary>
    /// One file shows its name; any other count shows the number, for example 3 files gives "3
    /// archivos" and an empty list gives "0 archivos".
    /// </summary>
    public string Title => Session.Metadata.Files.Count == 1
        ? Session.Metadata.Files[0].FileName
        : $"{Session.Metadata.Files.Count} archivos";

    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// Computed from the session state with no backing field, so UpdateTimer raises its change
    /// notice by hand.
    /// </summary>
    public bool IsActive => Session.State is not (TransferState.Completed or TransferState.Error or TransferState.Cancelled);

    /// <summary>Refresca el progreso desde la sesión (lo llama el temporizador de la vista).</summary>
    public void UpdateTimer()
    {
        StatusText = LanTransferProgress.Describe(Session);
        OnPropertyChanged(nameof(IsActive));
    }
}

/// <summary>Oferta de archivos recibida por una conexión LAN: pendiente, recibiéndose o terminada.</summary>
public sealed partial class IncomingOfferItem : ObservableObject
{
    public IncomingOfferItem(LanIncomingOffer offer, string sender)
    {
        Offer = offer;
        Sender = sender;
        // The generated StatusText property is set here because its backing field has no
        // initializer.
        StatusText = "Pendiente de aceptar.";
    }

    public LanIncomingOffer Offer { get; }
    public string Sender { get; }
    public string Title => Offer.Metadata.Files.Count == 1
        ? Offer.Metadata.Files[0].FileName
        : $"{Offer.Metadata.Files.Count} archivos";
    public string Details => $"{Sender} · {TransferDisplay.FormatBytes(Offer.Metadata.TotalBytes)}";

    /// <summary>
    /// Both flags notify IsActive, since it is derived from them. IsPending starts true and is not
    /// changed anywhere in this class.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsActive))] private bool _isPending = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsActive))] private bool _isReceiving;
    [ObservableProperty] private bool _isFailed;
    [ObservableProperty] private bool _isRejected;
    [ObservableProperty] private bool _isCancelled;
    [ObservableProperty] private string _statusText;
    /// <summary>
    /// Null until reception begins; until then UpdateTimer returns at once and the status stays as
    /// set.
    /// </summary>
    [ObservableProperty] private TransferSession? _session;

    public bool IsActive => IsPending || IsReceiving;

    /// <summary>Refresca el progreso de la recepción; al terminar deja de estar activa.</summary>
    public void UpdateTimer()
    {
        if (Session is null) return;
        StatusText = LanTransferProgress.Describe(Session);
        // On a terminal state, receiving ends and the failure and cancel flags follow the state;
        // Completed leaves both false. IsPending is untouched here, so IsActive turns false only
        // if it was already cleared.
        if (Session.State is TransferState.Completed or TransferState.Error or TransferState.Cancelled)
        {
            IsReceiving = false;
            IsFailed = Session.State == TransferState.Error;
            IsCancelled = Session.State == TransferState.Cancelled;
        }
    }
}

internal static class LanTransferProgress
{
    public static string Describe(TransferSession session)
    {
        long done, total;
        // Both counters are read under the session's Sync lock so done and total come from one
        // snapshot. State is read afterwards, outside the lock.
        lock (session.Sync)
        {
            done = session.Progress.TransferredBytes;
            total = session.Progress.TotalBytes;
        }
        // Terminal states replace the byte counters with a fixed text; Error without a message
        // falls back to "error desconocido". Otherwise both counts pass through
        // TransferDisplay.FormatBytes as "done / total".
        return session.State switch
        {
            TransferState.Completed => "Completado.",
            TransferState.Error => "Error: " + (session.ErrorMessage ?? "error desconocido"),
            TransferState.Cancelled => "Cancelado.",
            _ => $"{TransferDisplay.FormatBytes(done)} / {TransferDisplay.FormatBytes(total)}",
        };
    }
}
