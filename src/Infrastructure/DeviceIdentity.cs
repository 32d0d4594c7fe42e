/*
 * Gives this installation a stable device id and instance id, stored in device.json under the app
 * data folder, plus a display name. The constructor loads both ids once. It regenerates and
 * rewrites them when the file is missing, unreadable or has a blank id. The display name comes
 * from the user's saved setting, or else from the machine name reduced to letters and digits.
 * SetName changes only that name, and persists it by changing and saving the AppSettings given to
 * the constructor.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drametia.Infrastructure;

/// <summary>
/// The shape written to device.json; its JSON names match the keys Load reads back.
/// </summary>
public sealed class DeviceIdentityRecord
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = string.Empty;
}

public sealed class DeviceIdentity
{
    // Etiqueta y versión del protocolo.
    public const string AppTag = "drametia";
    public const int ProtocolVersion = 1;

    private readonly AppSettings _settings;
    private readonly string _file = Path.Combine(AppPaths.AppDataDir, "device.json");

    public DeviceIdentity(AppSettings settings)
    {
        _settings = settings;
        (DeviceId, InstanceId) = Load();

        // El nombre legible es configurable; por defecto usa el del equipo,
        // o el guardado por el usuario en ajustes.
        var savedName = SanitizeUser(settings.Identity.Name);
        DeviceName = string.IsNullOrWhiteSpace(savedName) ? SanitizeName(Environment.MachineName) : savedName;
    }

    /// <summary>Id estable del dispositivo, persistido en local (device.json).</summary>
    public string DeviceId { get; }

    /// <summary>Id de instancia, persistido junto al del dispositivo.</summary>
    public string InstanceId { get; }

    /// <summary>Nombre legible para pantalla.</summary>
    public string DeviceName { get; private set; }

    /// <summary>Identificador compuesto (dispositivo + instancia).</summary>
    public string CompositeId => $"{DeviceId}#{InstanceId}";

    public string VersionDisplay => AppVersion.Display;

    /// <summary>Cambia el nombre (solo visual). La instancia no cambia.</summary>
    public void SetName(string name)
    {
        var sanitized = SanitizeUser(name);
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            sanitized = SanitizeName(Environment.MachineName);
        }

        // The comparison is ordinal, so a case-only change still saves, while an unchanged name
        // skips the settings write and the log entry.
        if (string.Equals(sanitized, DeviceName, StringComparison.Ordinal))
        {
            return;
        }

        DeviceName = sanitized;
        _settings.Identity.Name = sanitized;
        SettingsLoader.Save(_settings);
        AppLogger.Info($"Nombre del dispositivo cambiado a '{sanitized}'.");
    }

    /// <summary>Sanea el nombre introducido por el usuario: sin caracteres de control y máx. 40.</summary>
    private static string SanitizeUser(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Trimming happens before filtering, so control characters inside the name are dropped but
        // inner spaces are kept; the 40-character cut applies after filtering.
        var cleaned = new string(name.Trim().Where(c => !char.IsControl(c)).ToArray());
        return cleaned.Length <= 40 ? cleaned : cleaned[..40];
    }

    private (string DeviceId, string InstanceId) Load()
    {
        string deviceId, instanceId;
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(_file))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_file));
                var root = doc.RootElement;
                // A missing key or a JSON null yields empty, which forces regeneration below.
                deviceId = root.TryGetProperty("deviceId", out var d) ? d.GetString() ?? string.Empty : string.Empty;
                instanceId = root.TryGetProperty("instanceId", out var i) ? i.GetString() ?? string.Empty : string.Empty;
            }
            else
            {
                deviceId = string.Empty;
                instanceId = string.Empty;
            }
        }
        catch
        {
            // Malformed JSON or a read failure is treated the same as a missing file.
            deviceId = string.Empty;
            instanceId = string.Empty;
        }

        // Both ids are replaced together whenever either one is blank, so an existing device id is
        // discarded if only the instance id is missing.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(instanceId))
        {
            // Example: an "N" GUID has 32 hex characters, so the device id is "dev-" plus 12 of
            // them (16 characters) and the instance id is 8.
            deviceId = "dev-" + Guid.NewGuid().ToString("N").ToLowerInvariant()[..12];
            instanceId = Guid.NewGuid().ToString("N").ToLowerInvariant()[..8];

            try
            {
                File.WriteAllText(_file, JsonSerializer.Serialize(
                    new DeviceIdentityRecord { DeviceId = deviceId, InstanceId = instanceId }));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the new ids are still used for this run, and the
                // next start generates different ones.
                AppLogger.Error("No se pudo guardar la identidad del dispositivo.", ex);
            }
        }

        return (deviceId, instanceId);
    }

    private static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Drametia";
        }

        var chars = name.Where(char.IsLetterOrDigit).ToArray();
        return chars.Length > 0 ? new string(chars) : "Drametia";
    }
}
