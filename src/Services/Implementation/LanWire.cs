using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Drametia.Infrastructure;
using Drametia.Protocol;

namespace Drametia.Services.Implementation;

/// <summary>
/// Conexión de <b>control</b> entre dos pares de la LAN: un socket TCP con mensajes JSON delimitados por salto de línea
/// (un <see cref="LanMessage"/> por línea).
///
/// <para>Uso: uno de los pares es <i>servidor</i> (acepta) y el otro <i>cliente</i> (conecta); después cada uno tiene un
/// <see cref="LanWire"/> simétrico. Hay un evento por mensaje recibido y <see cref="Send"/> para
/// enviarlo. Si la conexión se cae, salta <see cref="ConnectionClosed"/>.</para>
/// </summary>
internal sealed class LanWire : IAsyncDisposable
{
    /// <summary>Longitud máxima de una línea leída por <see cref="ReadFirstAsync"/> y por el bucle de lectura.</summary>
    private const int MaxLineBytes = 64 * 1024;

    /// <summary>
    /// Frames end at LF only. A CR is dropped wherever it appears, so CRLF senders are also
    /// accepted.
    /// </summary>
    private static readonly byte Newline = (byte)'\n';

    /// <summary>
    /// Shared by Send and SendAsync so that the JSON and the newline of concurrent senders never
    /// interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private Task? _readLoop;

    public LanWire(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    /// <summary>Mensaje LAN recibido de la otra parte.</summary>
    public event EventHandler<LanMessage>? MessageReceived;

    /// <summary>Se dispara cuando la conexión se cierra (el read loop ha terminado).</summary>
    public event EventHandler? ConnectionClosed;

    /// <summary>¿La conexión está activa?</summary>
    public bool IsConnected => _client.Connected;

    /// <summary>IP remota o nula si no hay extremo remoto (cubre IPv4 y IPv6).</summary>
    public IPAddress? RemoteAddress => (_client.Client.RemoteEndPoint as IPEndPoint)?.Address;

    /// <summary>Arranca el bucle de lectura en segundo plano (los mensajes llegan por <see cref="MessageReceived"/>).</summary>
    public void StartReadLoop()
    {
        // A second call does nothing, so at most one loop ever reads the stream.
        if (_readLoop != null) return;
        _readLoop = Task.Run(ReadLoopAsync);
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // leaveOpen keeps the stream alive when the reader is disposed at loop exit. Only
            // DisposeAsync closes the connection.
            using var reader = new StreamReader(_stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            while (true)
            {
                var line = await ReadLineBoundedAsync(reader);
                if (line == null) break; // EOF: la otra parte cerró.
                // Empty lines, such as a lone CRLF, are skipped and do not count as messages.
                if (line.Length == 0) continue;

                LanMessage? msg = null;
                // A line with invalid JSON is logged and dropped. The connection stays open.
                try { msg = JsonSerializer.Deserialize(line, LanMessagesJsonContext.Default.LanMessage); }
                catch { AppLogger.Debug("Mensaje LAN no válido descartado."); }

                if (msg != null) MessageReceived?.Invoke(this, msg);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"Conexión LAN cerrada: {ex.Message}");
        }
        finally
        {
            // Raised exactly once per loop run, whether it ended by EOF, an I/O error or an
            // oversized line.
            ConnectionClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static async Task<string?> ReadLineBoundedAsync(StreamReader reader)
    {
        var sb = new StringBuilder();
        var single = new char[1];
        while (true)
        {
            if (await reader.ReadAsync(single.AsMemory()) == 0)
                return sb.Length == 0 ? null : sb.ToString();
            if (single[0] == '\n') return sb.ToString();
            if (single[0] == '\r') continue;
            // The check runs before the append, so a line may hold MaxLineBytes characters. One
            // more throws, and the connection closes.
            if (sb.Length >= MaxLineBytes) throw new InvalidDataException("Línea LAN demasiado larga.");
            sb.Append(single[0]);
        }
    }

    /// <summary>
    /// Lee el PRIMER mensaje delimitado por salto de línea, byte a byte y con longitud máxima acotada.
    /// Devuelve <c>null</c> ante línea demasiado larga, JSON inválido o lectura caída.
    /// </summary>
    public async Task<LanMessage?> ReadFirstAsync(CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        // Reads one byte at a time from the raw stream, so nothing after the first newline is
        // consumed and the later read loop gets every following byte.
        var single = new byte[1];
        while (true)
        {
            int n;
            try { n = await _stream.ReadAsync(single, ct); }
            catch { return null; }
            if (n == 0) return null;
            if (single[0] == Newline) break;
            if (single[0] == (byte)'\r') continue;
            // Overlong lines, read errors and cancellation all return null here instead of
            // throwing.
            if (buffer.Length >= MaxLineBytes) return null;
            buffer.WriteByte(single[0]);
        }

        try
        {
            return JsonSerializer.Deserialize(buffer.ToArray(), LanMessagesJsonContext.Default.LanMessage);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Envía un mensaje (de forma síncrona y serializada).</summary>
    public void Send(LanMessage msg)
    {
        // Serialization happens outside the lock, so the lock is held only for the write.
        var bytes = Serialize(msg);
        _writeLock.Wait();
        try
        {
            _stream.Write(bytes, 0, bytes.Length);
            _stream.WriteByte(Newline);
            _stream.Flush();
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>Envía un mensaje de forma asíncrona y serializada.</summary>
    public async Task SendAsync(LanMessage msg, CancellationToken ct)
    {
        var bytes = Serialize(msg);
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(bytes, ct);
            await _stream.WriteAsync(new[] { Newline }, ct);
            await _stream.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    private static byte[] Serialize(LanMessage msg) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg, LanMessagesJsonContext.Default.LanMessage));

    public ValueTask DisposeAsync()
    {
        // Closing the client also fails any pending read, which ends a running read loop.
        try { _client.Dispose(); } catch { }
        return ValueTask.CompletedTask;
    }
}
