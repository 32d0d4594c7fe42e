using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Drametia.Infrastructure;

public static class SettingsLoader
{
    public static AppSettings Load()
    {
        try
        {
            var baseNode = ReadJson(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
#if !DEBUG
            // En Release se superpone appsettings.Production.json.
            var prod = ReadJson(Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json")) as JsonObject;
            if (prod != null)
            {
                baseNode = baseNode is JsonObject baseObjProd ? DeepMerge(baseObjProd, prod) : prod;
                AppLogger.Info("Cargado appsettings.Production.json (Release).");
            }
#endif
            // Sobrescribe los valores por defecto con los que guardó el usuario (si existen).
            var userNode = ReadJson(AppPaths.UserSettingsFile) as JsonObject;
            if (userNode != null)
            {
                baseNode = baseNode is JsonObject baseObj ? MergeUserSettings(baseObj, userNode) : userNode;
                AppLogger.Info("Cargados ajustes de usuario.");
            }

            if (baseNode != null)
            {
                var settings = baseNode.Deserialize<AppSettings>(AppSettingsJsonContext.Default.AppSettings);
                if (settings != null)
                {
                    return settings;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudieron cargar los appsettings; usando valores por defecto.", ex);
        }

        return new AppSettings();
    }

    /// <summary>Persiste los ajustes del usuario.</summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings);
            var dir = Path.GetDirectoryName(AppPaths.UserSettingsFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var tmp = AppPaths.UserSettingsFile + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, AppPaths.UserSettingsFile, overwrite: true);
            AppLogger.Info("Ajustes de usuario guardados.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudieron guardar los ajustes de usuario.", ex);
        }
    }

    private static JsonNode? ReadJson(string path)
    {
        if (!File.Exists(path))
        {
            AppLogger.Warn($"No se encontró {Path.GetFileName(path)} en {Path.GetDirectoryName(path)}; se omitirá.");
            return null;
        }

        return JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
    }

    /// <summary>
    /// Fusiona los ajustes de usuario sobre los valores por defecto sin permitir modificar la
    /// configuración de aplicación (servidor de señalización y servidores ICE), que es compartida
    /// entre todos los clientes y la única que debe venir del appsettings.
    /// </summary>
    private static JsonObject MergeUserSettings(JsonObject baseObj, JsonObject userObj)
    {
        var appOwnedSections = new HashSet<string>
        {
            "Signaling",
            "IceServers",
        };

        foreach (var kvp in userObj)
        {
            if (appOwnedSections.Contains(kvp.Key))
            {
                AppLogger.Info($"Ajuste de usuario ignorado (config de app): {kvp.Key}.");
                continue;
            }

            if (kvp.Value is JsonObject objVal)
            {
                if (baseObj[kvp.Key] is JsonObject baseSection)
                {
                    DeepMerge(baseSection, objVal);
                }
                else
                {
                    baseObj[kvp.Key] = objVal.DeepClone();
                }
                continue;
            }

            // Valores simples: se sustituyen.
            baseObj[kvp.Key] = kvp.Value?.DeepClone();
        }

        return baseObj;
    }

    /// <summary>Fusiona <paramref name="overrideObj"/> sobre <paramref name="baseObj"/> de forma recursiva.</summary>
    private static JsonObject DeepMerge(JsonObject baseObj, JsonObject overrideObj)
    {
        foreach (var kvp in overrideObj)
        {
            if (kvp.Value is JsonObject objVal)
            {
                if (baseObj[kvp.Key] is JsonObject baseSection)
                {
                    DeepMerge(baseSection, objVal);
                }
                else
                {
                    baseObj[kvp.Key] = objVal.DeepClone();
                }
            }
            else
            {
                baseObj[kvp.Key] = kvp.Value?.DeepClone();
            }
        }
        return baseObj;
    }
}
