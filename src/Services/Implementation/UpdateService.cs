using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>
/// Implementación de <see cref="IUpdateService"/> contra el endpoint <c>GET /api/version</c> del
/// servidor de signaling. El contrato es deliberadamente mínimo para poder crecer sin romper
/// clientes viejos:
/// <code>
/// GET /api/version  →  { "version": "0.0.9.14", "url": "...", "notes": "...", "sizeBytes": 122900882, "sha256": "..." }
/// </code>
/// <c>sizeBytes</c> y <c>sha256</c> son opcionales: si llegan se usan para validar la descarga.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// Applies only to the version check. Downloads use the caller's token alone.
    /// </summary>
    private const int RequestTimeoutSeconds = 15;

    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    private readonly object _sync = new();

    // Estado compartido entre el consultor y los consumidores. Todo el acceso pasa
    // por <see cref="SetState"/> o por getters bloqueados.
    private UpdateCheckStatus _status = UpdateCheckStatus.NotChecked;

    private string? _latestVersion;
    private string? _releaseNotes;
    private string? _errorMessage;
    private Uri? _downloadUrl;

    // Tamaño y SHA-256 esperados de la última actualización detectada. Ambos son
    // opcionales en el manifest: si llegan, se usan para validar la descarga.
    private long? _expectedSize;
    private string? _expectedSha256;

    public event EventHandler? StateChanged;

    public UpdateService(AppSettings settings)
    {
        _settings = settings;

        // Sin timeout global: la descarga puede tardar. Cada consulta administrativa
        // pone su propio CancellationToken corto (15 s) antes de pedir la respuesta.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Drametia/{AppVersion.Current}");
    }

    /// <summary>
    /// Estado de la última consulta. Lectura atómica dentro de <c>_sync</c>.
    /// </summary>
    public UpdateCheckStatus Status
    {
        get
        {
            lock (_sync)
                return _status;
        }
    }

    public string? LatestVersion
    {
        get
        {
            lock (_sync)
                return _latestVersion;
        }
    }

    public string? ReleaseNotes
    {
        get
        {
            lock (_sync)
                return _releaseNotes;
        }
    }

    public string? ErrorMessage
    {
        get
        {
            lock (_sync)
                return _errorMessage;
        }
    }

    // Específicos del flujo de descarga: los lee DownloadAsync/ValidateDownloaded
    // para coherencia con lo observado por Status/LatestVersion.
    private Uri? DownloadUrl
    {
        get
        {
            lock (_sync)
                return _downloadUrl;
        }
    }

    private long? ExpectedSize
    {
        get
        {
            lock (_sync)
                return _expectedSize;
        }
    }

    private string? ExpectedSha256
    {
        get
        {
            lock (_sync)
                return _expectedSha256;
        }
    }

    public async Task CheckNowAsync(CancellationToken cancellationToken = default)
    {
        // El manifest vive junto al resto de la API de signaling.
        string? apiUrl = SignalingUrl.BuildApiUrl(_settings.Signaling.Url, "/api/version");
        // Without a signaling URL the check ends in the Error state and never reaches the network.
        if (apiUrl is null)
        {
            SetState(UpdateCheckStatus.Error, null, null, null, null, null,
                "No hay servidor de signaling configurado: no se puede comprobar si hay actualizaciones.");
            return;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 15 s limit is linked to the caller's token. The catch filter below tells the two
            // apart.
            cts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));

            AppLogger.Info($"Chequeo de actualización contra {apiUrl} (local={AppVersion.Current}).");

            using HttpResponseMessage response = await _http.GetAsync(apiUrl, cts.Token).ConfigureAwait(false);

            // 404 = no hay ningún manifest publicado todavía: no es un error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                AppLogger.Info("El servidor no tiene ninguna versión publicada (/api/version devolvió 404).");
                SetState(UpdateCheckStatus.UpToDate, null, null, null, null, null, null);
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                SetState(UpdateCheckStatus.Error, null, null, null, null, null,
                    $"El servidor respondió con error HTTP {(int)response.StatusCode}.");
                return;
            }

            RemoteVersionInfo? info = await response.Content
                .ReadFromJsonAsync<RemoteVersionInfo>(cts.Token).ConfigureAwait(false);

            if (info is null || string.IsNullOrWhiteSpace(info.Version) ||
                !Version.TryParse(info.Version.Trim(), out Version? remote))
            {
                SetState(UpdateCheckStatus.Error, null, null, null, null, null,
                    "La respuesta del servidor no contiene una versión válida.");
                return;
            }

            bool newer = remote != AppVersion.Current;
            AppLogger.Info($"Chequeo completado: local={AppVersion.Current} remota={remote} → " +
                           $"{(newer ? "actualización disponible" : "al día")}.");

            // The download URL, size and hash are stored even when UpToDate. A size of 0 or less
            // becomes null, which skips the size check.
            SetState(
                newer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
                latestVersion: info.Version.Trim(),
                releaseNotes: string.IsNullOrWhiteSpace(info.Notes) ? null : info.Notes,
                downloadUrl: Resolve(apiUrl, info.Url),
                sizeBytes: info.SizeBytes is > 0 ? info.SizeBytes : null,
                sha256: string.IsNullOrWhiteSpace(info.Sha256) ? null : info.Sha256,
                errorMessage: null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only for our own timeout. A cancellation from the caller propagates.
            SetState(UpdateCheckStatus.Error, null, null, null, null, null,
                $"El servidor no respondió en {RequestTimeoutSeconds} segundos.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
        {
            // Only these exception types become the Error state. Any other type propagates.
            AppLogger.Warn("No se pudo comprobar la versión remota: " + ex.Message);
            SetState(UpdateCheckStatus.Error, null, null, null, null, null,
                "No se pudo contactar con el servidor: " + ex.Message);
        }
    }

    public async Task<string> DownloadAsync(IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        // Requires only a download URL from the last check, not the UpdateAvailable status.
        Uri downloadUrl = DownloadUrl ?? throw new InvalidOperationException("No hay ninguna actualización disponible para descargar.");

        string updatesDir = Path.Combine(AppPaths.AppDataDir, "updates");
        Directory.CreateDirectory(updatesDir);

        // The name is the last unescaped path segment, so ".../Drametia%20Setup.exe" becomes
        // "Drametia Setup.exe". A URL ending in "/" yields an empty name and the fallback.
        string fileName = Path.GetFileName(Uri.UnescapeDataString(downloadUrl.AbsolutePath));
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "Drametia-update.exe";
        string destPath = Path.Combine(updatesDir, fileName);

        // Siempre una descarga limpia: una copia interrumpida anterior con el mismo
        // nombre no puede reaprovecharse.
        try
        {
            if (File.Exists(destPath))
                File.Delete(destPath);
        }
        catch
        {
            // Se sobrescribirá igualmente al descargar.
        }

        AppLogger.Info($"Descargando actualización {LatestVersion} desde {downloadUrl}.");

        using HttpResponseMessage response = await _http
            .GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws before the destination file is created.
        response.EnsureSuccessStatusCode();

        // -1 when the server sends no Content-Length, and then no progress is reported. Min caps
        // progress at 1.0 if more bytes arrive than announced.
        long total = response.Content.Headers.ContentLength ?? -1;
        long written = 0;

        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(destPath))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                if (total > 0)
                    progress.Report(Math.Min(1.0, (double)written / total));
            }
        }

        // Runs after both streams are disposed, so the file is complete on disk and can be
        // reopened for hashing.
        ValidateDownloaded(destPath);

        AppLogger.Info($"Actualización descargada en {destPath} ({written:N0} bytes).");
        return destPath;
    }

    // Comprueba integridad y coherencia de la descarga. Si falla, se borra el fichero
    // y se lanza una excepción con el mensaje para el usuario. Validaciones, en orden:
    //   1. Tamaño exacto contra manifest.SizeBytes cuando viene.
    //   2. FileVersion embebida coincide con LatestVersion del manifest: evita
    //      instalar una copia antigua servida desde una caché.
    //   3. SHA-256 contra manifest.Sha256 cuando viene.
    private void ValidateDownloaded(string path)
    {
        var info = new FileInfo(path);

        if (ExpectedSize is { } expectedSize && info.Length != expectedSize)
        {
            TryDelete(path);
            throw new InvalidOperationException(
                $"Descarga incompleta: se recibieron {info.Length:N0} de {expectedSize:N0} bytes. Reintenta en unos minutos.");
        }

        string? manifestVersion = LatestVersion;
        if (!string.IsNullOrEmpty(manifestVersion))
        {
            string? embedded = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            // Skipped when either side does not parse, for example a file without a version
            // resource gives a null FileVersion.
            if (Version.TryParse(embedded, out Version? extracted) &&
                Version.TryParse(manifestVersion, out Version? expected) &&
                extracted != expected)
            {
                TryDelete(path);
                AppLogger.Error($"Actualización inconsistente: se descargó la versión {extracted} pero el servidor anunció {expected}.");
                throw new InvalidOperationException(
                    $"El servidor entregó una copia antigua ({extracted}) en lugar de la versión {expected}. Reintenta en unos minutos.");
            }
        }

        string? expectedHash = ExpectedSha256;
        if (!string.IsNullOrEmpty(expectedHash))
        {
            string actualHash;
            using (FileStream stream = File.OpenRead(path))
                actualHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));

            // HashData yields lowercase hex. The case-insensitive comparison accepts an uppercase
            // manifest value too.
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
                AppLogger.Error($"Actualización corrupta: SHA-256 recibido {actualHash}, esperado {expectedHash}.");
                throw new InvalidOperationException("El archivo descargado está dañado (no coincide con el publicado). Reintenta en unos minutos.");
            }
        }
    }

    public void InstallAndRelaunch(string downloadedExe)
    {
        string? currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe) || !File.Exists(currentExe))
            throw new InvalidOperationException(
                "No se pudo localizar el ejecutable de la aplicación.");

        if (!File.Exists(downloadedExe))
            throw new InvalidOperationException(
                "El archivo descargado ya no está disponible. Vuelve a descargar la actualización.");

        // Only the download path is made absolute. currentExe is compared as returned by
        // ProcessPath.
        if (string.Equals(Path.GetFullPath(downloadedExe), currentExe, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La descarga coincide con el ejecutable instalado.");

        string backupPath = currentExe + ".old";

        // Swap vía renombrado: Windows PERMITE renombrar un exe en ejecución.
        try
        {
            // File.Move fails if the destination exists, so any earlier backup is removed first.
            // If it is still locked after 3 attempts, the Move below throws and is handled in the
            // outer catch.
            TryDeleteWithRetry(backupPath, attempts: 3);                            
            File.Move(currentExe, backupPath);
            AppLogger.Info($"Actualización: '{currentExe}' renombrado a '{backupPath}'.");

            try
            {
                File.Move(downloadedExe, currentExe);
            }
            catch
            {
                // Rollback para no dejar la máquina sin ejecutable si el segundo
                // movimiento falla.
                try { File.Move(backupPath, currentExe); }
                catch (Exception rollbackEx) { AppLogger.Error("Rollback tras fallo de instalación también falló.", rollbackEx); }
                throw;
            }

            AppLogger.Info($"Actualización instalada: '{downloadedExe}' → '{currentExe}'.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Covers a failure of the first rename and the rethrow from a failed second rename
            // after its rollback.
            AppLogger.Error("No se pudo instalar la actualización (swap por renombrado).", ex);
            throw new InvalidOperationException(
                "Windows no permitió reemplazar el ejecutable (antivirus o permisos). Inténtalo de nuevo con la aplicación cerrada.",
                ex);
        }

        // Relanzamos el binario ya instalado; el cierre de esta instancia queda en
        // manos del llamador.
        try
        {
            // Starts the executable now at the original path, which holds the new version.
            var psi = new System.Diagnostics.ProcessStartInfo(currentExe)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            AppLogger.Error("La actualización se instaló pero no pudo reiniciarse.", ex);
            throw new InvalidOperationException(
                "La actualización se instaló, pero la aplicación no pudo reiniciarse. Ábrela manualmente.",
                ex);
        }
    }

    /// <summary>
    /// Limpieza de restos de actualizaciones ya aplicadas: borra el '.old' que deja el
    /// swap por renombrado y, en el directorio de descargas (<c>updates/</c>), todo
    /// fichero con más de un día de antigüedad. No-op si no hubiera restos.
    /// </summary>
    public static void CleanupStaleUpdates()
    {
        try
        {
            string? currentExe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(currentExe))
            {
                string stale = currentExe + ".old";
                if (File.Exists(stale))
                {
                    // El antivirus puede seguir escaneándolo unos instantes, por eso
                    // se reintenta: 10 × 300 ms = hasta ~3 s.
                    TryDeleteWithRetry(stale, attempts: 10, delayMs: 300);
                    if (File.Exists(stale))
                        AppLogger.Warn($"Limpieza: '{stale}' sigue bloqueado; se reintentará en el próximo arranque.");
                    else
                        AppLogger.Info($"Limpieza: borrado restos de la actualización ('{stale}').");
                }
            }

            string updatesDir = Path.Combine(AppPaths.AppDataDir, "updates");
            if (!Directory.Exists(updatesDir))
                return;

            foreach (string path in Directory.EnumerateFiles(updatesDir))
            {
                try
                {
                    // Only files last written more than 24 h ago are deleted, so a download from
                    // the current session stays.
                    if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1))
                        File.Delete(path);
                }
                catch
                {
                    // Un fichero que falle no afecta al arranque.
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Limpieza de restos de actualización falló: " + ex.Message);
        }
    }

    // Borrado con reintentos finitos: un único intento falla a menudo cuando el
    // antivirus sigue escaneando el fichero que se acaba de soltar.
    private static void TryDeleteWithRetry(string path, int attempts, int delayMs = 250)
    {
        // Stops once the file is gone, with no sleep after a successful delete. A failure on the
        // last attempt is swallowed, so callers check File.Exists themselves. Other exception
        // types propagate.
        for (int i = 0; i < attempts && File.Exists(path); i++)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(delayMs);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    private static Uri? Resolve(string apiUrl, string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute))
            return absolute;

        // El cuerpo admite rutas relativas a la raíz del servidor ("/updates/..."),
        // que se resuelven contra el origen de la API de signaling.
        return Uri.TryCreate(new Uri(apiUrl), url, out Uri? relative) ? relative : null;
    }

    private void SetState(
        UpdateCheckStatus status,
        string? latestVersion,
        string? releaseNotes,
        Uri? downloadUrl,
        long? sizeBytes,
        string? sha256,
        string? errorMessage)
    {
        bool changed;
        lock (_sync)
        {
            // Change detection ignores the download URL, size and hash. A change to only those
            // updates state without raising StateChanged. The event is raised outside the lock.
            changed = _status != status ||
                      _latestVersion != latestVersion ||
                      _releaseNotes != releaseNotes ||
                      _errorMessage != errorMessage;

            _status = status;
            _latestVersion = latestVersion;
            _releaseNotes = releaseNotes;
            _errorMessage = errorMessage;
            _downloadUrl = downloadUrl;
            _expectedSize = sizeBytes;
            _expectedSha256 = sha256;
        }

        if (changed)
            StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Contrato del manifest servido por <c>/api/version</c>. Campos opcionales más allá de
    /// <c>Version</c>.
    /// </summary>
    private sealed record RemoteVersionInfo(
        string Version,
        string? Url,
        string? Notes,
        long? SizeBytes,
        string? Sha256);
}
