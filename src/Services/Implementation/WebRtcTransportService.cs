/*
 * Builds and runs one WebRTC peer connection per transfer on top of the DataChannelDotnet
 * bindings. WebRtcTransportService only creates WebRtcPeerSession objects for the sender or
 * receiver role, using its injected signaling service unless a call passes another. A session
 * subscribes to signaling in its constructor and starts EstablishAsync in the background. Remote
 * descriptions and candidates that arrive before the peer exists are queued and replayed under the
 * same lock. The sender creates the "data" channel and the offer, then resends the offer every
 * five seconds until the channel opens; the receiver answers the offer and adopts the channel the
 * remote side opens. Received frames whose first byte is 2 are decoded as control JSON, and all
 * other frames are passed on raw.
 */
using System.Collections.Concurrent;
using DataChannelDotnet;
using DataChannelDotnet.Bindings;
using DataChannelDotnet.Data;
using DataChannelDotnet.Events;
using DataChannelDotnet.Impl;

using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

public sealed class WebRtcTransportService : IWebRtcTransportService
{
    private readonly ISignalingService _signaling;
    private readonly ITurnCredentialProvider _turn;
    private readonly TransferSettings _settings;

    public WebRtcTransportService(
        ISignalingService signaling,
        ITurnCredentialProvider turn,
        AppSettings settings)
    {
        _signaling = signaling;
        _turn = turn;
        _settings = settings.Transfer;
        // This runs in the service constructor, so it happens before any session builds an
        // RtcPeerConnection.
        DataChannelDotnet.RtcTools.Preload();
    }

    public Task<IWebRtcPeerSession> CreateSenderSessionAsync(
        Guid transferId, CancellationToken ct, ISignalingService? signaling = null)
    {
        // The optional signaling argument overrides the injected service for this session only.
        IWebRtcPeerSession session = new WebRtcPeerSession(
            signaling ?? _signaling, _turn, _settings, transferId, isSender: true);
        return Task.FromResult(session);
    }

    public Task<IWebRtcPeerSession> CreateReceiverSessionAsync(
        Guid transferId, CancellationToken ct, ISignalingService? signaling = null)
    {
        IWebRtcPeerSession session = new WebRtcPeerSession(
            signaling ?? _signaling, _turn, _settings, transferId, isSender: false);
        return Task.FromResult(session);
    }
}

public sealed class WebRtcPeerSession : IWebRtcPeerSession, IAsyncDisposable
{
    /// <summary>
    /// Both roles use this label. The receiver ignores any remote channel with a different label.
    /// </summary>
    private const string ChannelLabel = "data";

    private readonly ISignalingService _signaling;
    private readonly Guid _transferId;
    private readonly bool _isSender;
    private readonly TransferSettings _settings;
    private readonly ITurnCredentialProvider _turn;
    /// <summary>
    /// The session id is a short random id used only as a log prefix.
    /// </summary>
    private readonly string _sessionId;
    /// <summary>
    /// The lock guards _peer creation, the _pending queue, the _expectedClose and
    /// _remoteDescriptionSet flags, and the stored local SDP.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The bool tells a queued remote description (true) apart from a remote candidate (false), so
    /// FlushPending can replay each one to the right handler in arrival order.
    /// </summary>
    private readonly Queue<(SignalingEventArgs Event, bool IsDescription)> _pending = new();
    /// <summary>
    /// Because continuations run asynchronously, code awaiting WaitUntilOpenAsync does not run
    /// inline on the thread that raises the channel-open or failure callback.
    /// </summary>
    private readonly TaskCompletionSource _openTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private RtcPeerConnection? _peer;
    private IRtcDataChannel? _channel;
    private TransferConnectionKind _connectionKind;
    private bool _peerCreated;
    private bool _remoteDescriptionSet;
    /// <summary>
    /// DisposeAsync sets this flag. It suppresses Closed for teardown-caused closes and makes
    /// EstablishAsync and RetryOfferAsync stop.
    /// </summary>
    private bool _expectedClose;
    /// <summary>
    /// The flag makes RaiseFailed fire only once, so only the first failure message reaches Failed.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// The last local description is kept so RetryOfferAsync can resend the same offer.
    /// </summary>
    private string? _localSdp;
    private string? _localSdpType;

    public event Action<string>? ControlReceived;
    public event Action<ReadOnlyMemory<byte>>? BinaryReceived;
    public event Action? Opened;
    public event Action? Closed;
    public event Action<string>? Failed;

    public bool IsDataChannelOpen => _channel?.IsOpen ?? false;
    public TransferConnectionKind ConnectionKind => _connectionKind;

    public WebRtcPeerSession(
        ISignalingService signaling,
        ITurnCredentialProvider turn,
        TransferSettings settings,
        Guid transferId,
        bool isSender)
    {
        _signaling = signaling;
        _turn = turn;
        _settings = settings;
        _transferId = transferId;
        _isSender = isSender;
        // The "N" format gives 32 hex digits, and the first eight are kept.
        _sessionId = Guid.NewGuid().ToString("N")[..8];

        AppLogger.Info($"[wrtc:{_sessionId}] Creando sesión ({(isSender ? "sender" : "receiver")}) para transferencia {transferId:N}");
        // Subscribing before EstablishAsync starts means no early signaling message is lost;
        // messages that arrive before the peer exists go to _pending.
        _signaling.MessageReceived += OnSignalingMessage;
        // This is fire-and-forget. EstablishAsync reports its own exceptions through RaiseFailed.
        _ = Task.Run(EstablishAsync);
    }

    /// <summary>
    /// Messages are capped at the configured fragment size. TCP ICE candidates are enabled, and the
    /// ALL policy allows direct as well as relayed candidate pairs.
    /// </summary>
    private RtcPeerConfiguration BuildConfiguration()
    {
        List<string> servers = _turn.GetIceServerStrings().ToList();
        AppLogger.Info($"[wrtc:{_sessionId}] Configuración ICE: {servers.Count} servidor(es)");

        return new RtcPeerConfiguration
        {
            IceServers = servers,
            MaxMessageSize = _settings.FragmentSizeBytes,
            EnableIceTcp = true,
            TransportPolicy = rtcTransportPolicy.RTC_TRANSPORT_POLICY_ALL
        };
    }

    private async Task EstablishAsync()
    {
        AppLogger.Debug($"[wrtc:{_sessionId}] Estableciendo ({(_isSender ? "sender" : "receiver")}).");
        try
        {
            RtcPeerConnection peer = new(BuildConfiguration());
            lock (_lock)
            {
                // DisposeAsync may run while the peer is being built outside the lock. In that
                // case it found _peer null, so the new peer is disposed here instead.
                if (_expectedClose)
                {
                    peer.Dispose();
                    return;
                }

                _peer = peer;
                _peerCreated = true;
                WirePeer(peer);
                // The queue is flushed inside the same lock that sets _peerCreated. A signaling
                // message racing with this waits on the lock and is then handled directly, after
                // everything already queued, which keeps arrival order. The re-entrant lock taken
                // in ProcessRemoteDescription is allowed by Monitor.
                FlushPending();
            }

            if (_isSender)
            {
                lock (_lock)
                {
                    if (_expectedClose)
                    {
                        return;
                    }

                    // The channel must exist before SetLocalDescription so that the generated
                    // offer includes the data channel.
                    _channel = peer.CreateDataChannel(new RtcCreateDataChannelArgs
                    {
                        Label = ChannelLabel,
                        Protocol = RtcDataChannelProtocol.Binary
                    });
                    WireChannel(_channel);
                    peer.SetLocalDescription(RtcDescriptionType.Offer);
                }

                // Only the sender retries, because only the sender produces an offer.
                _ = Task.Run(RetryOfferAsync);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error estableciendo sesión WebRTC (transferencia {_transferId:N}).", ex);
            RaiseFailed("Error WebRTC: " + ex.Message);
        }
    }

    private void WirePeer(RtcPeerConnection peer)
    {
        // Both fields are copied under the lock for RetryOfferAsync. Sending then happens on the
        // thread pool, so this native callback does not wait on signaling.
        peer.OnLocalDescriptionSafe += (_, desc) =>
        {
            string sdp = desc.Sdp;
            string type = TypeToString(desc.Type);
            lock (_lock)
            {
                _localSdp = sdp;
                _localSdpType = type;
            }
            _ = Task.Run(() => SendDescriptionAsync(sdp, type));
        };

        peer.OnCandidateSafe += (_, cand) =>
        {
            string candidate = cand.Content;
            string mid = cand.Mid ?? string.Empty;
            _ = Task.Run(() => SendCandidateAsync(candidate, mid));
        };

        // This path is taken on the receiver, where the channel is created by the remote offerer.
        peer.OnDataChannel += (_, channel) =>
        {
            if (channel.Label == ChannelLabel)
            {
                _channel = channel;
                WireChannel(channel);
            }
        };

        peer.OnIceStateChange += (_, state) =>
        {
            // DISCONNECTED is only logged, because ICE may still recover from it. FAILED ends the
            // session through RaiseFailed.
            if (state == rtcIceState.RTC_ICE_CONNECTED || state == rtcIceState.RTC_ICE_COMPLETED)
            {
                DetectConnectionKind();
                AppLogger.Info($"ICE {state} (transferencia {_transferId:N})");
            }
            else if (state == rtcIceState.RTC_ICE_FAILED)
            {
                RaiseFailed("ICE falló (no se pudo conectar, directo ni por relay).");
            }
            else if (state == rtcIceState.RTC_ICE_DISCONNECTED)
            {
                AppLogger.Warn($"ICE desconectado (transferencia {_transferId:N}).");
            }
        };

        peer.OnConnectionStateChange += (_, state) =>
        {
            if (state == rtcState.RTC_FAILED)
            {
                RaiseFailed("La conexión WebRTC falló.");
            }
            else if (state == rtcState.RTC_CLOSED && !_expectedClose)
            {
                RaiseClosed();
            }
        };
    }

    private void WireChannel(IRtcDataChannel channel)
    {
        channel.OnOpen += _ => CheckOpen();
        channel.OnClose += _ =>
        {
            if (!_expectedClose)
            {
                RaiseClosed();
            }
        };
        channel.OnError += (_, error) => RaiseFailed("Error del DataChannel: " + error);
        channel.OnBinaryReceivedSafe += (_, e) =>
        {
            // ToArray copies the payload into a new array, so subscribers get memory independent
            // of the event arguments. Empty frames are dropped.
            byte[] raw = e.Data.ToArray();
            if (raw.Length == 0)
            {
                return;
            }

            // A first byte of 2 marks a control frame built by DataFrameCodec.BuildControl. Any
            // other frame reaches BinaryReceived whole, including its first byte.
            if (raw[0] == 2)
            {
                try
                {
                    string json = DataFrameCodec.DecodeControl(raw);
                    ControlReceived?.Invoke(json);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("No se pudo decodificar un mensaje de control.", ex);
                }
            }
            else
            {
                BinaryReceived?.Invoke(raw);
            }
        };
    }

    /// <summary>
    /// The open state is checked again before doing anything. Opened is raised on every OnOpen
    /// event that finds the channel open, while the TCS is completed only once.
    /// </summary>
    private void CheckOpen()
    {
        if (IsDataChannelOpen)
        {
            DetectConnectionKind();
            AppLogger.Info($"DataChannel abierto (transferencia {_transferId:N}).");
            _openTcs.TrySetResult();
            Opened?.Invoke();
        }
    }

    private void OnSignalingMessage(object? sender, SignalingEventArgs e)
    {
        // The signaling service can be shared between sessions, so messages for other transfers
        // are ignored.
        if (e.TransferId != _transferId)
        {
            return;
        }

        if (e.Kind == SignalingMessageKind.RemoteDescription)
        {
            lock (_lock)
            {
                if (!_peerCreated)
                {
                    _pending.Enqueue((e, true));
                    return;
                }
            }
            ProcessRemoteDescription(e);
        }
        else if (e.Kind == SignalingMessageKind.RemoteCandidate)
        {
            lock (_lock)
            {
                if (!_peerCreated)
                {
                    _pending.Enqueue((e, false));
                    return;
                }
            }
            ProcessRemoteCandidate(e);
        }
    }

    private void FlushPending()
    {
        while (_pending.Count > 0)
        {
            var (evt, isDescription) = _pending.Dequeue();
            if (isDescription)
            {
                ProcessRemoteDescription(evt);
            }
            else
            {
                ProcessRemoteCandidate(evt);
            }
        }
    }

    /// <summary>
    /// Every five seconds the loop stops if the open task has finished (opened, failed or
    /// disposed), if the session was disposed, or if the channel is open. Otherwise it resends the
    /// stored offer, so a lost offer or answer is retried at 5 s, 10 s and so on. If no local
    /// description exists yet, it simply waits another round.
    /// </summary>
    private async Task RetryOfferAsync()
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_openTcs.Task.IsCompleted)
            {
                return;
            }
            string? sdp;
            string? type;
            lock (_lock)
            {
                if (_expectedClose || _channel?.IsOpen == true)
                {
                    return;
                }
                sdp = _localSdp;
                type = _localSdpType;
            }
            if (!string.IsNullOrEmpty(sdp) && !string.IsNullOrEmpty(type))
            {
                AppLogger.Debug("[wrtc:" + _sessionId + "] Re-enviando oferta WebRTC (retry).");
                await SendDescriptionAsync(sdp, type);
            }
        }
    }

    /// <summary>
    /// Only the first accepted description is applied; later ones, such as repeated offers from the
    /// sender's retry loop, are logged and ignored. The sender applies only answers and the
    /// receiver only offers.
    /// </summary>
    private void ProcessRemoteDescription(SignalingEventArgs e)
    {
        AppLogger.Debug($"[wrtc:{_sessionId}] SDP remoto {e.SdpType} (remoteSet={_remoteDescriptionSet}, open={IsDataChannelOpen}).");
        lock (_lock)
        {
            if (_remoteDescriptionSet || IsDataChannelOpen)
            {
                AppLogger.Debug($"[wrtc:{_sessionId}] SDP remoto duplicado ignorado ({e.SdpType}).");
                return;
            }
            _remoteDescriptionSet = true;
        }
        try
        {
            if (_isSender && string.Equals(e.SdpType, "answer", StringComparison.OrdinalIgnoreCase))
            {
                _peer?.SetRemoteDescription(new RtcDescription { Sdp = e.Sdp ?? string.Empty, Type = RtcDescriptionType.Answer });
            }
            else if (!_isSender && string.Equals(e.SdpType, "offer", StringComparison.OrdinalIgnoreCase))
            {
                _peer?.SetRemoteDescription(new RtcDescription { Sdp = e.Sdp ?? string.Empty, Type = RtcDescriptionType.Offer });
                try
                {
                    _peer?.SetLocalDescription(RtcDescriptionType.Answer);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[wrtc:" + _sessionId + "] No se pudo generar el answer: " + ex.Message);
                    lock (_lock)
                    {
                        // Clearing the flag lets the next resent offer go through this path again
                        // instead of being treated as a duplicate.
                        _remoteDescriptionSet = false;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error procesando SDP remoto.", ex);
            RaiseFailed("SDP remoto inválido: " + ex.Message);
        }
    }

    private void ProcessRemoteCandidate(SignalingEventArgs e)
    {
        try
        {
            // A missing Mid or candidate becomes an empty string. A rejected candidate is only
            // logged, because other candidates may still succeed.
            _peer?.AddRemoteCandidate(new RtcCandidate
            {
                Content = e.Candidate ?? string.Empty,
                Mid = e.CandidateMid ?? string.Empty
            });
        }
        catch (Exception ex)
        {
            AppLogger.Error("Error agregando candidato remoto.", ex);
        }
    }

    private void DetectConnectionKind()
    {
        try
        {
            if (_peer?.TryGetSelectedCandidatePair(out RtcCandidatePair pair) == true)
            {
                string local = pair.LocalCandidate ?? string.Empty;
                string remote = pair.RemoteCandidate ?? string.Empty;
                // The connection counts as Relay if either candidate line contains "relay" in any
                // case; for example, a local line with "typ relay" gives Relay. Otherwise it is
                // P2P. If detection throws, the previous kind is kept.
                _connectionKind = (local.Contains("relay", StringComparison.OrdinalIgnoreCase)
                                   || remote.Contains("relay", StringComparison.OrdinalIgnoreCase))
                    ? TransferConnectionKind.Relay
                    : TransferConnectionKind.P2P;
                AppLogger.Info("Par candidato seleccionado: local=" + local + " remoto=" + remote);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("No se pudo detectar el tipo de conexión: " + ex.Message);
        }
    }

    private async Task SendDescriptionAsync(string sdp, string type)
    {
        try
        {
            // CancellationToken.None is used because these sends run detached from any caller.
            // Failures are only logged, and the sender's retry loop covers a lost offer.
            await _signaling.SendDescriptionAsync(_transferId, sdp, type, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo enviar SDP por signaling.", ex);
        }
    }

    private async Task SendCandidateAsync(string candidate, string mid)
    {
        try
        {
            await _signaling.SendCandidateAsync(_transferId, candidate, mid, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo enviar candidato por signaling.", ex);
        }
    }

    private void RaiseFailed(string message)
    {
        if (_failed)
        {
            return;
        }
        _failed = true;
        AppLogger.Error($"Sesión WebRTC falló ({_transferId:N}): {message}", null);
        // Faulting the TCS makes WaitUntilOpenAsync throw an InvalidOperationException with the
        // same message.
        _openTcs.TrySetException(new InvalidOperationException(message));
        Failed?.Invoke(message);
    }

    private void RaiseClosed()
    {
        Closed?.Invoke();
    }

    // ===== IWebRtcPeerSession =====

    public async Task WaitUntilOpenAsync(CancellationToken ct)
    {
        // This completes once the channel opens, and also after DisposeAsync, which completes the
        // TCS normally. It throws after RaiseFailed or when ct is cancelled.
        await _openTcs.Task.WaitAsync(ct);
    }

    public void SendControl(string json)
    {
        // The field is read once into a local, so a concurrent DisposeAsync clearing _channel
        // between the check and Send cannot cause a null dereference.
        IRtcDataChannel? ch = _channel;
        if (ch is null || !ch.IsOpen)
        {
            throw new InvalidOperationException("Canal de datos no disponible.");
        }
        ReadOnlySpan<byte> frame = DataFrameCodec.BuildControl(json);
        ch.Send(frame);
    }

    public void SendBinary(ReadOnlySpan<byte> data)
    {
        IRtcDataChannel? ch = _channel;
        if (ch is null || !ch.IsOpen)
        {
            throw new InvalidOperationException("Canal de datos no disponible.");
        }
        // The data is sent unchanged. On the receiving session, any frame whose first byte is not
        // 2 is delivered to BinaryReceived.
        ch.Send(data);
    }

    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            // A second call returns immediately. Setting the flag first stops close callbacks
            // during teardown from raising Closed, and lets EstablishAsync dispose a peer it
            // finishes after this point.
            if (_expectedClose)
            {
                return ValueTask.CompletedTask;
            }
            _expectedClose = true;
        }

        try
        {
            _signaling.MessageReceived -= OnSignalingMessage;
            // Completing the TCS normally releases any caller still waiting in WaitUntilOpenAsync.
            _openTcs.TrySetResult();
            _peer?.Dispose();
            _channel = null;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("Error al disponer la sesión WebRTC: " + ex.Message);
        }

        return ValueTask.CompletedTask;
    }

    // ===== Helpers =====

    private static string TypeToString(RtcDescriptionType type) => type switch
    {
        RtcDescriptionType.Offer => "offer",
        RtcDescriptionType.Answer => "answer",
        RtcDescriptionType.Pranswer => "pranswer",
        _ => type.ToString().ToLowerInvariant()
    };
}
