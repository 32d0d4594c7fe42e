// Sustituto (stand-in) de DataChannelDotnet. En lugar de ICE/DTLS/SCTP, la oferta lleva un extremo TCP
// de escucha en 127.0.0.1 y el que responde se conecta a él; cada mensaje va con un prefijo de longitud
// de 4 bytes, así el canal es fiable, ordenado y conserva los límites de cada mensaje. Nunca hay relay.
// Como en WebRTC (DCEP), el canal abre antes en el lado que responde y el que ofrece abre al recibir su
// confirmación, que sale tras una latencia de asociación simulada (AssociationDelay).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using DataChannelDotnet.Bindings;
using DataChannelDotnet.Data;
using DataChannelDotnet.Events;

namespace DataChannelDotnet.Impl
{
    /// <summary>Canal de datos de una <see cref="RtcPeerConnection"/>.</summary>
    public interface IRtcDataChannel
    {
        string Label { get; }
        bool IsOpen { get; }
        void Send(ReadOnlySpan<byte> data);
        event Action<IRtcDataChannel>? OnOpen;
        event Action<IRtcDataChannel>? OnClose;
        event Action<IRtcDataChannel, string>? OnError;
        event Action<IRtcDataChannel, RtcBinaryReceivedEventArgs>? OnBinaryReceivedSafe;
    }

    /// <summary>Conexión entre pares: un socket TCP de loopback negociado por SDP.</summary>
    public sealed class RtcPeerConnection : IDisposable
    {
        private const string EndpointAttribute = "a=x-tcp-endpoint:";
        private const string TokenAttribute = "a=x-token:";
        private const string LabelAttribute = "a=x-label:";
        private static readonly TimeSpan AssociationDelay = TimeSpan.FromMilliseconds(50);

        private readonly object _lock = new();
        private TcpListener? _listener;
        private TcpClient? _client;
        private TcpDataChannel? _channel;
        private string? _remoteSdp;
        private string _token = Guid.NewGuid().ToString("N");
        private bool _disposed;

        public event EventHandler<RtcDescription>? OnLocalDescriptionSafe;
        public event EventHandler<RtcCandidate>? OnCandidateSafe;
        public event EventHandler<IRtcDataChannel>? OnDataChannel;
        public event EventHandler<rtcIceState>? OnIceStateChange;
        public event EventHandler<rtcState>? OnConnectionStateChange;

        /// <summary>
        /// The configuration is never read, so ICE servers, the transport policy, ICE over TCP and
        /// MaxMessageSize have no effect here, while libdatachannel uses them to gather candidates
        /// and limit message size.
        /// </summary>
        public RtcPeerConnection(RtcPeerConfiguration configuration) { }

        public IRtcDataChannel CreateDataChannel(RtcCreateDataChannelArgs args)
        {
            lock (_lock)
            {
                _channel = new TcpDataChannel(args.Label);
                return _channel;
            }
        }

        public void SetLocalDescription(RtcDescriptionType type)
        {
            if (type == RtcDescriptionType.Offer)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                lock (_lock) _listener = listener;
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Unlike libdatachannel, whose offer is full SDP with ICE credentials and a DTLS
                // fingerprint, this offer holds only private attributes, so no real WebRTC peer
                // could answer it.
                string sdp = $"v=0\r\n{EndpointAttribute}127.0.0.1:{port}\r\n{TokenAttribute}{_token}\r\n{LabelAttribute}{_channel?.Label}\r\n";
                Raise(() => OnLocalDescriptionSafe?.Invoke(this, new RtcDescription { Sdp = sdp, Type = type }));
                // Only one loopback candidate is raised, whereas a real connection gathers host,
                // server-reflexive and relay candidates as they are found.
                Raise(() => OnCandidateSafe?.Invoke(this, new RtcCandidate { Content = $"candidate:1 1 tcp 1 127.0.0.1 {port} typ host", Mid = "0" }));
                _ = Task.Run(() => AcceptAsync(listener));
            }
            else
            {
                string remote = _remoteSdp ?? throw new InvalidOperationException("Falta la descripción remota.");
                Raise(() => OnLocalDescriptionSafe?.Invoke(this, new RtcDescription { Sdp = $"v=0\r\n{TokenAttribute}{_token}\r\n", Type = type }));
                _ = Task.Run(() => ConnectAsync(remote));
            }
        }

        public void SetRemoteDescription(RtcDescription description)
        {
            if (description.Type == RtcDescriptionType.Offer)
            {
                if (Attribute(description.Sdp, EndpointAttribute) is null) throw new ArgumentException("SDP sin extremo TCP.");
                _remoteSdp = description.Sdp;
                _token = Attribute(description.Sdp, TokenAttribute) ?? _token;
            }
        }

        /// <summary>El extremo ya viaja en la oferta; los candidatos no añaden nada.</summary>
        public void AddRemoteCandidate(RtcCandidate candidate) { }

        public bool TryGetSelectedCandidatePair(out RtcCandidatePair pair)
        {
            var client = _client;
            if (client?.Client is { Connected: true } socket)
            {
                pair = new RtcCandidatePair { LocalCandidate = "host tcp " + socket.LocalEndPoint, RemoteCandidate = "host tcp " + socket.RemoteEndPoint };
                return true;
            }
            pair = default;
            return false;
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    byte[]? hello = await TcpDataChannel.ReadMessageAsync(stream);
                    if (hello is not null && System.Text.Encoding.UTF8.GetString(hello) == _token)
                    {
                        listener.Stop();
                        // Confirmación de apertura del otro lado (mensaje vacío).
                        if (await TcpDataChannel.ReadMessageAsync(stream) is null) throw new IOException("Conexión cerrada al abrir.");
                        Connected(client, _channel!);
                        return;
                    }
                    client.Dispose();
                }
            }
            catch (Exception) when (_disposed) { }
            catch (Exception) { Fail(); }
        }

        private async Task ConnectAsync(string remoteSdp)
        {
            try
            {
                var endpoint = IPEndPoint.Parse(Attribute(remoteSdp, EndpointAttribute)!);
                var client = new TcpClient();
                await client.ConnectAsync(endpoint);
                var channel = new TcpDataChannel(Attribute(remoteSdp, LabelAttribute) ?? string.Empty);
                var stream = client.GetStream();
                TcpDataChannel.WriteMessage(stream, System.Text.Encoding.UTF8.GetBytes(_token));
                channel.SendGate = Task.Delay(AssociationDelay).ContinueWith(_ => TcpDataChannel.WriteMessage(stream, ReadOnlySpan<byte>.Empty));
                OnDataChannel?.Invoke(this, channel);
                Connected(client, channel);
            }
            catch (Exception) when (_disposed) { }
            catch (Exception) { Fail(); }
        }

        private void Connected(TcpClient client, TcpDataChannel channel)
        {
            lock (_lock)
            {
                if (_disposed) { client.Dispose(); return; }
                _client = client;
                _channel = channel;
            }
            client.NoDelay = true;
            OnIceStateChange?.Invoke(this, rtcIceState.RTC_ICE_CONNECTED);
            OnConnectionStateChange?.Invoke(this, rtcState.RTC_CONNECTED);
            channel.Start(client.GetStream(), () =>
            {
                if (!_disposed) OnConnectionStateChange?.Invoke(this, rtcState.RTC_DISCONNECTED);
            });
        }

        private void Fail()
        {
            OnIceStateChange?.Invoke(this, rtcIceState.RTC_ICE_FAILED);
            OnConnectionStateChange?.Invoke(this, rtcState.RTC_FAILED);
        }

        private static void Raise(Action action) => _ = Task.Run(action);

        private static string? Attribute(string sdp, string name) =>
            sdp.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name, StringComparison.Ordinal))?[name.Length..];

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _listener?.Stop();
            _channel?.Close();
            _client?.Dispose();
        }
    }

    /// <summary>Canal sobre el flujo TCP: mensajes con prefijo de longitud (int32, little endian).</summary>
    internal sealed class TcpDataChannel : IRtcDataChannel
    {
        private readonly object _writeLock = new();
        private NetworkStream? _stream;
        private volatile bool _open;

        public TcpDataChannel(string label) => Label = label;

        public string Label { get; }
        public bool IsOpen => _open;

        public event Action<IRtcDataChannel>? OnOpen;
        public event Action<IRtcDataChannel>? OnClose;
        public event Action<IRtcDataChannel, string>? OnError;
        public event Action<IRtcDataChannel, RtcBinaryReceivedEventArgs>? OnBinaryReceivedSafe;

        /// <summary>Lo que debe salir antes que cualquier mensaje (la confirmación de apertura).</summary>
        internal Task SendGate { get; set; } = Task.CompletedTask;

        public void Send(ReadOnlySpan<byte> data)
        {
            var stream = _stream;
            if (!_open || stream is null) throw new InvalidOperationException("El canal no está abierto.");
            SendGate.Wait();
            lock (_writeLock) WriteMessage(stream, data);
        }

        internal void Start(NetworkStream stream, Action onRemoteClose)
        {
            _stream = stream;
            _open = true;
            OnOpen?.Invoke(this);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await ReadMessageAsync(stream) is { } message)
                        OnBinaryReceivedSafe?.Invoke(this, new RtcBinaryReceivedEventArgs { Data = message });
                }
                catch (Exception ex) when (_open)
                {
                    OnError?.Invoke(this, ex.Message);
                }
                catch (Exception) { }
                if (Close())
                {
                    OnClose?.Invoke(this);
                    onRemoteClose();
                }
            });
        }

        /// <summary>Cierra el canal; true si seguía abierto.</summary>
        internal bool Close()
        {
            if (!_open) return false;
            _open = false;
            _stream?.Dispose();
            return true;
        }

        internal static void WriteMessage(Stream stream, ReadOnlySpan<byte> data)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
            stream.Write(length);
            stream.Write(data);
        }

        internal static async Task<byte[]?> ReadMessageAsync(Stream stream)
        {
            byte[] length = new byte[4];
            if (!await ReadExactAsync(stream, length)) return null;
            byte[] message = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
            return await ReadExactAsync(stream, message) ? message : null;
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer)
        {
            try
            {
                await stream.ReadExactlyAsync(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }
    }
}
