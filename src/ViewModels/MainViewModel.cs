/*
 * This view model drives a WinUI file-transfer screen. It keeps the user's list of files to send,
 * starts a send or resolves and joins a receive through the transfer service, and shows state,
 * per-file progress and speed for the current session. Session events from the service are moved
 * onto the UI dispatcher and applied by UpdateFromSession. A 250 ms dispatcher timer polls the
 * session's progress under its Sync lock. The history store fills HistoryItems, which is split
 * into sent and received lists filtered by their search boxes. The start commands are gated by
 * IsBusy and both active flags, so neither can run while a send or receive is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;
using Windows.ApplicationModel.DataTransfer;

namespace Drametia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IFileTransferService _transfer;
    private readonly IHistoryStore _history;
    private readonly IAuthService _auth;
    /// <summary>
    /// Captured from the thread that runs the constructor. The null-forgiving operator assumes that
    /// thread has a dispatcher queue, so the view model has to be built on a UI thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _timer;

    /// <summary>
    /// Set by StartSendAsync or StartReceiveAsync and replaced by each matching state-change event.
    /// It stays set after a transfer ends, so the timer and Cancel still see the last session until
    /// a new one starts.
    /// </summary>
    private TransferSession? _session;
    /// <summary>
    /// Byte count at the previous timer tick, used as the baseline for the speed calculation.
    /// </summary>
    private long _lastBytes;
    /// <summary>
    /// MinValue marks that no tick has happened yet for the current transfer; StartProgressTimer
    /// resets it to that value.
    /// </summary>
    private DateTimeOffset _lastTick = DateTimeOffset.MinValue;

    /// <summary>
    /// FilesToSend is unique by FullPath (see AddFiles). SendFileRows mirrors it for the editable
    /// list.
    /// </summary>
    public ObservableCollection<TransferFileInfo> FilesToSend { get; } = new();
    public ObservableCollection<SendFileRowViewModel> SendFileRows { get; } = new();
    public ObservableCollection<HistoryItemViewModel> HistoryItems { get; } = new();
    public ObservableCollection<HistoryItemViewModel> SentHistoryItems { get; } = new();
    public ObservableCollection<HistoryItemViewModel> ReceivedHistoryItems { get; } = new();
    /// <summary>
    /// SendFiles and ReceiveFiles hold one item per file with FileIndex equal to its position.
    /// OnTimerTick pairs them with session.FileStates by that same position.
    /// </summary>
    public ObservableCollection<SendFileProgressItemViewModel> SendFiles { get; } = new();
    public ObservableCollection<SendFileProgressItemViewModel> ReceiveFiles { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartSendCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiveCommand))]
    private bool _isSendingActive;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartSendCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartReceiveCommand))]
    private bool _isReceivingActive;

    [ObservableProperty]
    private bool _showSendList;

    [ObservableProperty]
    private bool _isSendSelected = true;

    [ObservableProperty]
    private bool _isReceiveSelected;

    /// <summary>
    /// Changes also re-run OnReceiveCodeChanged, which notifies the receive command a second time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartReceiveCommand))]
    private string _receiveCode = string.Empty;

    [ObservableProperty]
    private string _statusText = "Listo. Selecciona archivos o carpetas para enviar, o introduce un código para recibir.";

    [ObservableProperty]
    private string _stateText = string.Empty;

    [ObservableProperty]
    private string _connectionText = string.Empty;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _speedText = string.Empty;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _humanCode = string.Empty;

    [ObservableProperty]
    private string _sentHistoryStatus = string.Empty;

    [ObservableProperty]
    private string _receivedHistoryStatus = string.Empty;

    [ObservableProperty]
    private string _sentHistorySearch = string.Empty;

    [ObservableProperty]
    private string _receivedHistorySearch = string.Empty;

    /// <summary>
    /// These user properties read _auth each time they are read. Nothing here raises change
    /// notifications for them.
    /// </summary>
    public string CurrentUserText => !string.IsNullOrWhiteSpace(_auth.Username) ? "Sesión: " + _auth.Username : string.Empty;
    public string UserName => _auth.Username ?? string.Empty;
    public bool IsAdmin => _auth.IsAdmin;
    public string RoleLabel => IsAdmin ? "Administrador" : "Usuario";
    /// <summary>
    /// Takes the first character of the username, uppercased, or "?" when there is no name.
    /// </summary>
    public string UserInitial => !string.IsNullOrWhiteSpace(_auth.Username) ? _auth.Username.Substring(0, 1).ToUpperInvariant() : "?";
    public ServerStatusViewModel ServerStatus { get; }

    /// <summary>
    /// Handler opcional que se ejecuta antes de empezar a descargar un código, para mostrar
    /// la confirmación previa al usuario.
    /// </summary>
    public Func<TransferMetadata, Task<ReceiveConfirmationResult>>? ReceiveConfirmationHandler { get; set; }

    public MainViewModel(IFileTransferService transfer, IHistoryStore history, IAuthService auth, IServerStatusService status)
    {
        _transfer = transfer;
        _history = history;
        _auth = auth;
        _dispatcher = DispatcherQueue.GetForCurrentThread()!;
        ServerStatus = new ServerStatusViewModel(status);
        AppLogger.Info("MainViewModel: constructor en curso.");

        // The start-send condition depends on FilesToSend.Count, which is not an observable
        // property. Every add, remove or clear therefore has to re-evaluate the command here and
        // toggle the list's visibility.
        FilesToSend.CollectionChanged += (_, _) =>
        {
            ShowSendList = FilesToSend.Count > 0;
            StartSendCommand.NotifyCanExecuteChanged();
        };
        // The handler filters events by transfer id and forwards them to the dispatcher before
        // touching any bound property.
        _transfer.SessionStateChanged += OnSessionStateChanged;

        // The timer is created on the dispatcher and is only configured here. StartProgressTimer
        // starts it, and UpdateFromSession stops it.
        _timer = _dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.Tick += OnTimerTick;

        // The task is discarded on purpose. RefreshHistoryAsync catches its own load errors and
        // reports them through the history status texts.
        _ = RefreshHistoryAsync();
        AppLogger.Info("MainViewModel: constructor terminado.");
    }

    [RelayCommand]
    private void Logout()
    {
        _auth.SignOut();
    }

    /// <summary>
    /// Skips any file whose FullPath is already listed. Adding three files, one of which is already
    /// present, adds two.
    /// </summary>
    public void AddFiles(IEnumerable<TransferFileInfo> files)
    {
        foreach (var file in files)
        {
            if (FilesToSend.All(x => x.FullPath != file.FullPath))
            {
                FilesToSend.Add(file);
            }
        }

        // The total counts every selected file, not just the newly added ones.
        long total = FilesToSend.Sum(f => f.Size);
        StatusText = FilesToSend.Count == 0
            ? "Selecciona archivos o carpetas para enviar."
            : $"{FilesToSend.Count} archivo(s) seleccionado(s), {FormatBytes(total)} en total.";
        SyncSendFiles();
    }

    private bool CanStartSend() => !IsBusy && !IsSendingActive && !IsReceivingActive && FilesToSend.Count > 0;

    [RelayCommand(CanExecute = nameof(CanStartSend))]
    private async Task StartSendAsync()
    {
        // IsBusy is part of both CanExecute checks and blocks a second start while the service
        // call is pending.
        IsBusy = true;
        try
        {
            // The service receives a copy, so later edits to FilesToSend do not change the list
            // being sent.
            var files = FilesToSend.ToList();
            // This has to run while IsSendingActive is still false, so SyncSendFiles rebuilds the
            // SendFiles progress items for this send. Once the flag is set, those items are left
            // untouched.
            SyncSendFiles();
            _session = await _transfer.StartSendAsync(files);
            HumanCode = _session.Metadata.HumanCode;
            IsSendingActive = true;
            StatusText = "Código: " + HumanCode + ". Compártelo con quien deba recibir los archivos.";
            StartProgressTimer();
        }
        catch (Exception ex)
        {
            // On failure, IsSendingActive stays false and _session keeps its previous value.
            StatusText = "No se pudo iniciar el envío: " + ex.Message;
            AppLogger.Error("Error iniciando envío.", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanStartReceive() => !IsBusy && !IsSendingActive && !IsReceivingActive && !string.IsNullOrWhiteSpace(ReceiveCode);

    [RelayCommand(CanExecute = nameof(CanStartReceive))]
    private async Task StartReceiveAsync()
    {
        IsBusy = true;
        try
        {
            // The trimmed code is used both to resolve the transfer and to join it.
            var code = ReceiveCode.Trim();
            // Resolving first lets the confirmation handler show the transfer's metadata before
            // anything is joined.
            var metadata = await _transfer.ResolveCodeAsync(code);

            HumanCode = metadata.HumanCode;

            // A local copy keeps the null check and the call on the same delegate, even if the
            // property is reassigned during the await.
            var handler = ReceiveConfirmationHandler;
            if (handler != null)
            {
                var confirmation = await handler(metadata);
                // Declining returns before joining. The finally block still clears IsBusy, and
                // _session is not replaced.
                if (!confirmation.Confirmed)
                {
                    HumanCode = string.Empty;
                    StatusText = "Recepción cancelada. No te has unido a la transferencia.";
                    return;
                }

                _session = await _transfer.StartReceiveAsync(code, downloadDirectory: confirmation.DownloadDirectory);
            }
            else
            {
                _session = await _transfer.StartReceiveAsync(code);
            }
            // The receive rows are rebuilt from the joined session's metadata, with FileIndex set
            // to each file's position.
            ReceiveFiles.Clear();
            for (int i = 0; i < _session.Metadata.Files.Count; i++)
            {
                var file = _session.Metadata.Files[i];
                ReceiveFiles.Add(new SendFileProgressItemViewModel
                {
                    FileIndex = i,
                    FileName = file.FileName,
                    SizeText = FormatBytes(file.Size),
                    TotalBytes = file.Size
                });
            }
            IsReceivingActive = true;
            StatusText = "Código " + HumanCode + ": te has unido. Esperando al emisor...";
            StartProgressTimer();
        }
        catch (Exception ex)
        {
            StatusText = "No se pudo unir a la transferencia: " + ex.Message;
            AppLogger.Error("Error uniéndose a la transferencia.", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // This only requests cancellation. The active flags and per-file statuses change later,
        // when UpdateFromSession sees the Cancelled or Error state.
        if (_session != null)
        {
            _transfer.Cancel(_session);
        }
        HumanCode = string.Empty;
        StatusText = "Cancelando...";
    }

    [RelayCommand]
    private void ClearFiles()
    {
        FilesToSend.Clear();
        SyncSendFiles();
        HumanCode = string.Empty;
        StatusText = "Lista vaciada.";
    }

    [RelayCommand]
    private void RemoveFile(SendFileRowViewModel? row)
    {
        if (row == null)
        {
            return;
        }

        // Rows are matched back to files by FullPath, the same key AddFiles uses to reject
        // duplicates.
        var file = FilesToSend.FirstOrDefault(f => f.FullPath == row.FullPath);
        if (file != null)
        {
            FilesToSend.Remove(file);
        }
        SyncSendFiles();
        StatusText = FilesToSend.Count == 0
            ? "Selecciona archivos o carpetas para enviar."
            : $"{FilesToSend.Count} archivo(s) seleccionado(s).";
    }

    /// <summary>
    /// Always rebuilds the editable rows. The progress items are rebuilt only when no send is
    /// active. With three files during a send, there are three new rows and SendFiles is left as it
    /// was.
    /// </summary>
    private void SyncSendFiles()
    {
        // Mientras hay un envío en curso, SendFiles sigue los archivos de esa sesión.
        bool syncProgress = !IsSendingActive;
        SendFileRows.Clear();
        if (syncProgress) SendFiles.Clear();
        for (int i = 0; i < FilesToSend.Count; i++)
        {
            var f = FilesToSend[i];
            SendFileRows.Add(new SendFileRowViewModel
            {
                FileName = f.FileName,
                FullPath = f.FullPath,
                Size = f.Size
            });
            // While sending, the loop only refreshes rows, so progress bound to the running
            // session is not reset.
            if (!syncProgress) continue;
            SendFiles.Add(new SendFileProgressItemViewModel
            {
                FileIndex = i,
                FileName = f.FileName,
                SizeText = FormatBytes(f.Size),
                TotalBytes = f.Size
            });
        }
    }

    [RelayCommand]
    private void CancelFile(SendFileProgressItemViewModel? item)
    {
        // Nothing happens without a session or an item, since the file index has to refer to the
        // current session's files.
        if (_session == null || item == null)
        {
            return;
        }

        try
        {
            _transfer.CancelFile(_session, item.FileIndex);
            // The row shows "Cancelando..." only if the service call did not throw. Its final
            // state comes from the timer or UpdateFromSession.
            item.StatusText = "Cancelando...";
        }
        catch (Exception ex)
        {
            StatusText = "No se pudo cancelar el archivo.";
            AppLogger.Error("Error cancelando un archivo.", ex);
        }
    }

    [RelayCommand]
    private void CopyCode()
    {
        if (string.IsNullOrWhiteSpace(HumanCode))
        {
            return;
        }

        try
        {
            var package = new DataPackage();
            package.SetText(HumanCode);
            Clipboard.SetContent(package);
            // Flush keeps the text on the clipboard after the application closes.
            Clipboard.Flush();
            StatusText = "Código " + HumanCode + " copiado al portapapeles.";
        }
        catch (Exception ex)
        {
            StatusText = "No se pudo copiar el código.";
            AppLogger.Error("Error copiando el código al portapapeles.", ex);
        }
    }

    [RelayCommand]
    private async Task PasteCodeAsync()
    {
        try
        {
            var content = Clipboard.GetContent();
            var text = await content.GetTextAsync();
            // NormalizeCode returns null for anything that is not a well-formed code, so free text
            // is never put into ReceiveCode.
            var normalized = NormalizeCode(text);
            if (normalized == null)
            {
                StatusText = "El portapapeles no contiene un código válido.";
                return;
            }

            // Setting ReceiveCode runs OnReceiveCodeChanged, which re-enables the receive command.
            ReceiveCode = normalized;
            StatusText = "Código " + normalized + " pegado. Pulsa Recibir archivos.";
        }
        catch (Exception ex)
        {
            StatusText = "No se pudo leer el portapapeles.";
            AppLogger.Error("Error leyendo el portapapeles.", ex);
        }
    }

    [RelayCommand]
    private void OpenLocation(HistoryItemViewModel? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.FullPath))
        {
            return;
        }

        try
        {
            var filePath = item.FullPath;
            // When the file still exists, Explorer opens with the file selected. The path is
            // quoted so spaces do not split the argument.
            if (File.Exists(filePath))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(filePath) ?? string.Empty
                };

                Process.Start(psi);
            }
            else
            {
                // The row is marked unavailable as soon as the file is found missing, whether or
                // not its folder can still be opened.
                item.IsAvailable = false;

                var directory = Path.GetDirectoryName(filePath);
                // This falls back to opening the containing folder. When that is also gone, the
                // message goes to the history tab matching the row's DirectionLabel.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + directory + "\"",
                        UseShellExecute = true,
                        WorkingDirectory = directory
                    };

                    Process.Start(psi);
                }
                else if (item.DirectionLabel == "Enviado")
                {
                    SentHistoryStatus = "El archivo y su carpeta ya no existen:\n" + filePath;
                }
                else
                {
                    ReceivedHistoryStatus = "El archivo y su carpeta ya no existen:\n" + filePath;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure to start Explorer is reported in the tab the row belongs to, decided by
            // the same label check.
            var message = "No se pudo abrir la ubicación del archivo:\n" + item.FullPath;
            if (item.DirectionLabel == "Enviado")
            {
                SentHistoryStatus = message;
            }
            else
            {
                ReceivedHistoryStatus = message;
            }

            AppLogger.Error("No se pudo abrir la ubicación de un archivo del historial.", ex);
        }
    }

    [RelayCommand]
    private async Task ClearSentHistoryAsync()
    {
        try
        {
            await _history.ClearDirectionAsync(TransferDirection.Sending);
            SentHistoryStatus = "Historial de envíos vaciado.";
        }
        catch (Exception ex)
        {
            SentHistoryStatus = "No se pudo vaciar el historial de envíos.";
            AppLogger.Error("Error vaciando el historial de envíos.", ex);
        }

        // The refresh runs even after a failed clear, so the list reflects whatever the store now
        // holds.
        await RefreshHistoryAsync();
    }

    [RelayCommand]
    private async Task ClearReceivedHistoryAsync()
    {
        try
        {
            await _history.ClearDirectionAsync(TransferDirection.Receiving);
            ReceivedHistoryStatus = "Historial de recepciones vaciado.";
        }
        catch (Exception ex)
        {
            ReceivedHistoryStatus = "No se pudo vaciar el historial de recepciones.";
            AppLogger.Error("Error vaciando el historial de recepciones.", ex);
        }

        // As with the sent history, the list is reloaded whether or not the clear succeeded.
        await RefreshHistoryAsync();
    }

    private static string? NormalizeCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Keeps only letters and digits and uppercases them, so separators and spaces in pasted
        // text are dropped.
        var alphabet = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        string normalized;
        if (alphabet.Length == 8)
        {
            // Eight characters get a hyphen after the fourth. "abcd efgh" becomes "ABCDEFGH", then
            // "ABCD-EFGH".
            normalized = alphabet.Substring(0, 4) + "-" + alphabet.Substring(4);
        }
        else if (alphabet.Length == 9 && alphabet[4] == '-')
        {
            normalized = alphabet;
        }
        else
        {
            return null;
        }

        // The final check rejects any character outside the allowed set. "ab12-cd34" normalizes to
        // "AB12-CD34" but fails, because the regex allows digits 2 to 9 only.
        return CodeRegex().IsMatch(normalized) ? normalized : null;
    }

    /// <summary>
    /// Two groups of four characters separated by a hyphen. The letters I, L and O and the digits 0
    /// and 1 are excluded from the character classes.
    /// </summary>
    [GeneratedRegex("^[A-HJ-KM-NP-Z2-9]{4}-[A-HJ-KM-NP-Z2-9]{4}$")]
    private static partial Regex CodeRegex();

    private async Task RefreshHistoryAsync()
    {
        List<DownloadHistoryEntry> entries;
        try
        {
            // Loading is awaited outside the dispatcher. Only the collection updates below are
            // queued onto the UI thread.
            entries = await _history.LoadAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error cargando el historial.", ex);
            // A load failure sets both tab statuses and leaves the existing history lists
            // unchanged.
            _dispatcher.TryEnqueue(() => SentHistoryStatus = ReceivedHistoryStatus = "No se pudo cargar el historial.");
            return;
        }
        _dispatcher.TryEnqueue(() =>
        {
            // Builds one history row per file of each entry, so a transfer of three files yields
            // three rows sharing its code and date.
            HistoryItems.Clear();
            foreach (var entry in entries)
            {
                // These labels are also the keys that ApplyHistoryFilter and OpenLocation compare
                // against.
                var direction = entry.Direction == TransferDirection.Receiving ? "Recibido" : "Enviado";
                foreach (var file in entry.Files)
                {
                    HistoryItems.Add(new HistoryItemViewModel
                    {
                        DirectionLabel = direction,
                        FileName = file.FileName,
                        SizeText = FormatBytes(file.Size),
                        DateText = entry.CompletedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                        FullPath = file.FullPath,
                        HumanCode = entry.HumanCode,
                        IsAvailable = File.Exists(file.FullPath)
                    });
                }
            }

            // Re-filters after every reload, so the current search text still applies to the new
            // rows.
            ApplyHistoryFilter();
        });
    }

    /// <summary>
    /// Rebuilds both tab lists from HistoryItems, sharing the same item instances. A blank search
    /// shows every row of that direction. Otherwise it keeps rows whose file name contains the
    /// text, ignoring case. A null file name never matches.
    /// </summary>
    private void ApplyHistoryFilter()
    {
        // Historial de envíos: búsqueda por nombre de archivo.
        var sentSearch = SentHistorySearch?.Trim();
        IEnumerable<HistoryItemViewModel> sentItems = HistoryItems.Where(i => i.DirectionLabel == "Enviado");
        if (!string.IsNullOrWhiteSpace(sentSearch))
        {
            sentItems = sentItems.Where(i =>
                (i.FileName?.Contains(sentSearch, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        SentHistoryItems.Clear();
        foreach (var item in sentItems)
        {
            SentHistoryItems.Add(item);
        }

        // Historial de recepciones: búsqueda por nombre de archivo.
        var recvSearch = ReceivedHistorySearch?.Trim();
        IEnumerable<HistoryItemViewModel> recvItems = HistoryItems.Where(i => i.DirectionLabel == "Recibido");
        if (!string.IsNullOrWhiteSpace(recvSearch))
        {
            recvItems = recvItems.Where(i =>
                (i.FileName?.Contains(recvSearch, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        ReceivedHistoryItems.Clear();
        foreach (var item in recvItems)
        {
            ReceivedHistoryItems.Add(item);
        }
    }

    private void OnSessionStateChanged(TransferSession session)
    {
        // Events for any other transfer, or arriving when no session is current, are dropped. This
        // comparison reads _session before the dispatcher hop.
        if (_session == null || session.Metadata.TransferId != _session.Metadata.TransferId)
        {
            return;
        }

        _dispatcher.TryEnqueue(() =>
        {
            // The stored session is replaced on the UI thread, so the timer and commands there see
            // the latest snapshot.
            _session = session;
            UpdateFromSession(session);
        });
    }

    private void StartProgressTimer()
    {
        // Resets the speed baseline, so the first tick of a new transfer only records a reference
        // point.
        _lastBytes = 0;
        _lastTick = DateTimeOffset.MinValue;
        _timer?.Start();
    }

    private void UpdateFromSession(TransferSession session)
    {
        StateText = TranslateState(session.State);
        ConnectionText = TranslateConnection(session.ConnectionKind);

        if (session.State == TransferState.Completed)
        {
            // Receiving counts files that got a final path. Sending counts files not cancelled,
            // indexing FileStates by file position. With three files sent and one cancelled, the
            // count is 2.
            int completedCount = session.Direction == TransferDirection.Receiving
                ? session.FileStates.Count(f => !string.IsNullOrWhiteSpace(f.FinalPath))
                : session.Metadata.Files.Where((_, i) => !session.FileStates[i].Cancelled).Count();
            string totalText = FormatBytes(session.Metadata.TotalBytes);
            StatusText = session.Direction == TransferDirection.Sending
                ? $"Envío completado: {completedCount} archivo(s) ({totalText})."
                : $"Descarga completada: {completedCount} archivo(s) ({totalText}). Guardados en {session.DownloadDirectory ?? AppPaths.DefaultDownloadDir}.";
            // Overall progress is forced to full totals, even when some files were cancelled.
            ProgressPercent = 100;
            ProgressText = totalText + " / " + totalText;
            SpeedText = string.Empty;
            // The timer is stopped so no later tick overwrites the final progress and status text.
            _timer?.Stop();
            var filesFlow = session.Direction == TransferDirection.Sending ? SendFiles : ReceiveFiles;
            foreach (var item in filesFlow)
            {
                if (session.FileStates[item.FileIndex].Cancelled)
                {
                    item.IsCancelled = true;
                    item.StatusText = "Cancelado";
                }
                else
                {
                    item.IsCompleted = true;
                    item.Percent = 100;
                    item.ProgressText = FormatBytes(item.TotalBytes) + " / " + FormatBytes(item.TotalBytes);
                    item.StatusText = "Completado";
                }
            }
            IsSendingActive = false;
            IsReceivingActive = false;
            // The history is reloaded so the finished transfer appears in its tab.
            _ = RefreshHistoryAsync();
            return;
        }

        if (session.State == TransferState.Error || session.State == TransferState.Cancelled)
        {
            // The service's error message, when present, is appended after the state prefix.
            string extra = string.IsNullOrWhiteSpace(session.ErrorMessage) ? "" : " " + session.ErrorMessage;
            StatusText = (session.State == TransferState.Error ? "Error:" : "Cancelada.") + extra;
            HumanCode = string.Empty;
            _timer?.Stop();
            var filesFlow = session.Direction == TransferDirection.Sending ? SendFiles : ReceiveFiles;
            foreach (var item in filesFlow)
            {
                // Files already marked completed keep that status. The others become cancelled
                // when their own state says so, failed on an Error state, and cancelled otherwise.
                if (!item.IsCompleted)
                {
                    // The count check avoids indexing past FileStates when a progress item has no
                    // matching state.
                    if (session.FileStates.Count > item.FileIndex && session.FileStates[item.FileIndex].Cancelled)
                    {
                        item.IsCancelled = true;
                        item.StatusText = "Cancelado";
                    }
                    else if (session.State == TransferState.Error)
                    {
                        item.IsFailed = true;
                        item.StatusText = "Error";
                    }
                    else
                    {
                        item.IsCancelled = true;
                        item.StatusText = "Cancelado";
                    }
                }
            }

            // Clearing both flags re-enables the start commands through their change
            // notifications.
            IsSendingActive = false;
            IsReceivingActive = false;
        }
    }

    private void OnTimerTick(DispatcherQueueTimer sender, object args)
    {
        if (_session == null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Runs on the dispatcher thread. Fields of the shared progress and file states are read
        // under the session's Sync lock, so each tick sees one consistent snapshot.
        TransferProgress progress = _session.Progress;
        bool sending = _session.Direction == TransferDirection.Sending;
        long transferred;
        long total;
        string currentFile;
        var flowFiles = sending ? SendFiles : ReceiveFiles;
        string statusLabel = sending ? "Enviando" : "Recibiendo";
        lock (_session.Sync)
        {
            transferred = progress.TransferredBytes;
            total = progress.TotalBytes;
            currentFile = progress.CurrentFile;
            // Writes the time since the previous tick back into the shared progress object, or
            // zero on the first tick.
            progress.Elapsed = _lastTick == DateTimeOffset.MinValue ? TimeSpan.Zero : now - _lastTick;

            long chunkSize = _session.Metadata.ChunkSizeBytes;
            var fileStates = _session.FileStates;
            // Uses the shorter of the two lists, so a mismatch between UI items and file states
            // cannot index out of range.
            int flowCount = Math.Min(flowFiles.Count, fileStates.Count);
            for (int i = 0; i < flowCount; i++)
            {
                var fs = fileStates[i];
                var item = flowFiles[i];

                long fileBytes = FileVerifiedBytes(fs, chunkSize);
                // Per-file progress comes from verified chunks, not from TransferredBytes. It is
                // capped at 100, and a zero-size file shows 0.
                item.Percent = fs.TotalSize <= 0 ? 0 : Math.Min(100, fileBytes * 100d / fs.TotalSize);
                item.ProgressText = FormatBytes(fileBytes) + " / " + FormatBytes(fs.TotalSize);

                if (fs.Cancelled)
                {
                    item.IsCancelled = true;
                    item.StatusText = "Cancelado";
                }
                else if (fs.TotalSize > 0 && fileBytes >= fs.TotalSize)
                {
                    item.IsCompleted = true;
                    item.StatusText = "Completado";
                }
                else
                {
                    item.StatusText = statusLabel;
                }
            }
        }

        // Overall progress uses the service's byte counters and is capped at 100%. A zero total
        // shows 0.
        ProgressPercent = total <= 0 ? 0 : Math.Min(100, transferred * 100d / total);
        ProgressText = FormatBytes(transferred) + " / " + FormatBytes(total);
        if (!string.IsNullOrWhiteSpace(currentFile))
        {
            ProgressText += " — " + currentFile;
        }

        // Velocidad: (bytes ahora - bytes antes) / segundos desde la última actualización
        // (_lastTick arranca en MinValue y aquí siempre se actualiza al final).
        if (_lastTick != DateTimeOffset.MinValue)
        {
            double seconds = (now - _lastTick).TotalSeconds;
            // If the gap is under 0.25 s, the previous SpeedText stays. For example, 1,000,000 to
            // 1,524,288 bytes over 0.5 s gives 1,048,576 B/s, shown as "1 MB/s".
            if (seconds >= 0.25)
            {
                double instantBps = (transferred - _lastBytes) / seconds;
                SpeedText = FormatBytes((long)instantBps) + "/s";
            }
        }

        // The baseline moves forward on every tick, even when the speed text was not updated.
        _lastBytes = transferred;
        _lastTick = now;
    }

    private static string TranslateState(TransferState state)
    {
        // Any state without a translation falls back to its enum name.
        return state switch
        {
            TransferState.Preparing => "Preparando",
            TransferState.WaitingForPeer => "Esperando al par",
            TransferState.Negotiating => "Negociando conexión",
            TransferState.ConnectedP2P => "Conectado (P2P directo)",
            TransferState.ConnectedRelay => "Conectado (a través de relay)",
            TransferState.Transferring => "Transfiriendo",
            TransferState.Paused => "En pausa",
            TransferState.Reconnecting => "Reconectando",
            TransferState.Verifying => "Verificando integridad",
            TransferState.Completed => "Completada",
            TransferState.Error => "Error",
            TransferState.Cancelled => "Cancelada",
            _ => state.ToString()
        };
    }

    private static string TranslateConnection(TransferConnectionKind kind)
    {
        // Unknown or unset connection kinds show no text.
        return kind switch
        {
            TransferConnectionKind.P2P => "Conexión directa (P2P)",
            TransferConnectionKind.Relay => "Conexión a través de relay (TURN)",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Bytes ya confirmados de un archivo: suma de sus fragmentos verificados, acotada
    /// siempre con TotalSize.
    /// </summary>
    private static long FileVerifiedBytes(TransferFileState file, long chunkSize)
    {
        // Each chunk index times chunkSize gives its start, and the last chunk counts only up to
        // TotalSize. With TotalSize 2,500, chunkSize 1,000 and chunks {0, 2}, the result is 1,000
        // + 500 = 1,500. A chunk starting at or past TotalSize adds nothing.
        long total = 0;
        foreach (long chunk in file.VerifiedChunks)
        {
            long start = chunk * chunkSize;
            if (start < file.TotalSize)
            {
                total += Math.Min(chunkSize, file.TotalSize - start);
            }
        }

        return total;
    }

    public static string FormatBytes(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or TB is reached. 1536 gives "1.5 KB",
        // 1023 gives "1023 B", and negative values stay in bytes. The decimal separator follows
        // the current culture.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < sizes.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return i == 0 ? $"{value:0} {sizes[i]}" : $"{value:0.#} {sizes[i]}";
    }

    // Solo una de las dos pestañas puede estar seleccionada a la vez.
    partial void OnIsSendSelectedChanged(bool value)
    {
        // Only a true value clears the other tab. Setting one to false leaves both unselected.
        if (value)
        {
            IsReceiveSelected = false;
        }
    }

    partial void OnIsReceiveSelectedChanged(bool value)
    {
        if (value)
        {
            IsSendSelected = false;
        }
    }

    /// <summary>Reevalúa si se puede iniciar la recepción al cambiar el código.</summary>
    partial void OnReceiveCodeChanged(string value) => StartReceiveCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Each change to a search box re-filters its list immediately. Both lists are rebuilt each
    /// time.
    /// </summary>
    partial void OnSentHistorySearchChanged(string value) => ApplyHistoryFilter();
    partial void OnReceivedHistorySearchChanged(string value) => ApplyHistoryFilter();

    /// <summary>
    /// Resultado de la confirmación previa a una recepción: si el usuario acepta y, si quiere,
    /// una carpeta de destino distinta a la predeterminada.
    /// </summary>
    public sealed record ReceiveConfirmationResult(bool Confirmed, string? DownloadDirectory);
}
