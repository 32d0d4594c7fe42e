/*
 * Polls the signaling server's /health endpoint and exposes the result as Status and StatusText,
 * raising StatusChanged only when either changes. The timer is created idle and armed by Start,
 * which also runs one immediate check, then ticks every 15 seconds. `_checking` makes a tick or
 * manual CheckNowAsync that overlaps a running check return at once instead of running
 * concurrently.
 */
using System.Net.Http;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>Comprueba cada <c>CheckIntervalSeconds</c> que <c>/health</c> responda con éxito.</summary>
public sealed class ServerStatusService : IServerStatusService, IDisposable
{
    private const int CheckIntervalSeconds = 15;
    private const int RequestTimeoutSeconds = 6;

    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private readonly Timer _timer;
    private readonly object _sync = new();

    /// <summary>
    /// Holds the enum's default value until the first check completes.
    /// </summary>
    private ServerHealthStatus _status;
    private string _statusText = "Comprobando conexión con el servidor...";
    private int _checking; // 0/1 vía Interlocked: no se solapan comprobaciones.

    public ServerStatusService(AppSettings settings)
    {
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{AppVersion.Current}");
        // Infinite due time and period keep the timer idle until Start re-arms it.
        _timer = new Timer(_ => _ = CheckNowAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public ServerHealthStatus Status
    {
        get { lock (_sync) return _status; }
    }

    public string StatusText
    {
        get { lock (_sync) return _statusText; }
    }

    public event EventHandler? StatusChanged;

    public void Start()
    {
        _ = CheckNowAsync();
        _timer.Change(TimeSpan.FromSeconds(CheckIntervalSeconds), TimeSpan.FromSeconds(CheckIntervalSeconds));
    }

    public async Task CheckNowAsync()
    {
        // Exchange returns the previous value; 1 means a check is running, so this call returns
        // without waiting for its result.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }

        try
        {
            var url = SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/health");
            // A null URL means the configured address could not be turned into an API URL, so
            // Offline is reported without any request.
            if (url is null)
            {
                SetStatus(ServerHealthStatus.Offline, "Configuración de servidor no válida");
                return;
            }

            try
            {
                // The 6-second client timeout turns a hung server into an exception, reported as
                // Offline below.
                using var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    SetStatus(ServerHealthStatus.Online, "Servidor en línea");
                }
                else
                {
                    SetStatus(ServerHealthStatus.Offline, $"Servidor no disponible ({(int)response.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                SetStatus(ServerHealthStatus.Offline, "Servidor no disponible");
                AppLogger.Warn("Fallo la comprobación de salud del servidor: " + ex.Message);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private void SetStatus(ServerHealthStatus status, string text)
    {
        bool changed;
        lock (_sync)
        {
            // Compares text as well as status, so a 503 followed by a 502 still raises the event
            // even though both are Offline.
            changed = _status != status || _statusText != text;
            _status = status;
            _statusText = text;
        }
        if (changed)
        {
            // Raised outside the lock on whichever thread ran the check, so handlers can read the
            // properties without deadlocking.
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
