using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using Drametia.Infrastructure;

namespace Drametia.Services.Implementation;

/// <summary>Estado de las reglas del firewall de Windows para el ejecutable.</summary>
public sealed record FirewallStatus(FirewallAccessState State, bool HasConflict);

/// <summary>Resultado de aplicar o retirar la regla del firewall.</summary>
public sealed record FirewallOpResult(bool Ok, string? Error);

/// <summary>Resultado de la comprobación del firewall antes de usar la LAN.</summary>
public sealed record FirewallCheckResult(bool Ok, string Message, bool RequiredElevation);

/// <summary>
/// Gestiona la regla de entrada propia de Drametia en el firewall de Windows para LAN.
/// Permite el tráfico entrante solo para su ejecutable y en perfil privado.
///
/// Las reglas se enumeran vía HNetCfg.FwPolicy2 (COM por ProgID, resuelto en
/// runtime y usado con dynamic). La creación y el borrado de reglas necesitan UAC
/// y se hacen vía netsh (advfirewall firewall …) elevado.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FirewallRuleService
{
    /// <summary>
    /// Used as the rule name for both add and delete; netsh delete removes every rule carrying this
    /// name.
    /// </summary>
    public const string RuleName = "Drametia";

    /// <summary>Dirección inbound (NET_FW_RULE_DIR_IN = 1).</summary>
    private const int NetFwRuleDirIn = 1;
    /// <summary>Acción permitir (NET_FW_ACTION_ALLOW = 1).</summary>
    private const int NetFwActionAllow = 1;
    /// <summary>Acción bloquear (NET_FW_ACTION_BLOCK = 0).</summary>
    private const int NetFwActionBlock = 0;
    /// <summary>Perfil privado (NET_FW_PROFILE2_PRIVATE = 2).</summary>
    private const int NetFwProfilePrivate = 2;
    /// <summary>Perfil público (NET_FW_PROFILE2_PUBLIC = 4).</summary>
    private const int NetFwProfilePublic = 4;

    /// <summary>Indica si el usuario actual es Administrador.</summary>
    public static bool IsCurrentUserAdministrator()
    {
        // Any failure while reading the token reports false rather than throwing.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only inbound rules whose program path equals ExecutablePath (case-insensitive) count.
    /// Precedence is a block on private, then an allow on private, then any block, then an allow on
    /// public only, else NoRule. For example, an allow on public plus a block on public gives
    /// Blocked with HasConflict true.
    /// </summary>
    public FirewallStatus GetStatus()
    {
        var exe = ExecutablePath;
        var hasAllowPrivate = false;
        var hasAllowPublic = false;
        var hasBlock = false;
        var appliesPrivate = false;
        foreach (var rule in EnumerateRules())
        {
            string appName;
            int action, dir, profiles;
            try
            {
                // Rules that lack these properties, or whose values don't convert, are skipped
                // instead of aborting the scan.
                dynamic d = rule;
                appName  = (string)d.ApplicationName ?? string.Empty;
                action   = (int)d.Action;
                dir      = (int)d.Direction;
                profiles = (int)d.Profiles;
            }
            catch
            {
                continue;
            }

            // Rules with no program path are ignored, so port-only rules never affect the result.
            if (string.IsNullOrWhiteSpace(appName) || dir != NetFwRuleDirIn) continue;
            // If ExecutablePath is empty, no rule matches and the state is NoRule.
            if (!string.Equals(appName, exe, StringComparison.OrdinalIgnoreCase)) continue;

            // Profiles is a bitmask; a rule for private and public (2 | 4 = 6) sets both flags.
            var privateProfile = (profiles & NetFwProfilePrivate) != 0;
            if (action == NetFwActionAllow)
            {
                if ((profiles & NetFwProfilePublic) != 0) hasAllowPublic = true;
                if (privateProfile) hasAllowPrivate = true;
            }
            else if (action == NetFwActionBlock)
            {
                hasBlock = true;
                if (privateProfile) appliesPrivate = true;
            }
        }

        var state = appliesPrivate ? FirewallAccessState.Blocked
                  : hasAllowPrivate ? FirewallAccessState.Allowed
                  : hasBlock ? FirewallAccessState.Blocked
                  : hasAllowPublic ? FirewallAccessState.Allowed
                  : FirewallAccessState.NoRule;
        // Conflict means an allow on public coexists with a block rule for the same program.
        return new FirewallStatus(state, hasAllowPublic && hasBlock);
    }

    /// <summary>
    /// Adds without deleting first; ApplyAllowRuleAsync is the path that removes earlier rules
    /// before adding.
    /// </summary>
    public async Task<FirewallOpResult> AllowPrivateAsync() =>
        await RunElevatedAsync($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{ExecutablePath}\" profile=private enable=yes");

    public async Task<FirewallOpResult> DenyAsync() =>
        await RunElevatedAsync($"advfirewall firewall delete rule name=\"{RuleName}\"");

    /// <summary>
    /// Borra la regla <see cref="RuleName"/> y la regla legacy
    /// (Path.GetFileName(ExecutablePath), ej. drametia.exe) con un único UAC.
    /// </summary>
    public async Task<FirewallOpResult> RepairAsync()
    {
        // Only the file name, because that is the name the legacy rule carries.
        var exe = Path.GetFileName(ExecutablePath);
        var script =
            $"advfirewall firewall delete rule name=\"{exe}\"\n" +
            $"advfirewall firewall delete rule name=\"{RuleName}\"";
        return await RunElevatedScriptAsync(script);
    }

    /// <summary>
    /// Aplica la regla allow al estado recomendado: un único <see cref="RuleName"/>,
    /// en perfil privado y con el ejecutable actual. Borra la regla allow anterior
    /// y la legacy antes de crearla.
    /// </summary>
    public async Task<FirewallOpResult> ApplyAllowRuleAsync()
    {
        // Deleting before adding leaves a single RuleName rule and drops the legacy one, and all
        // three commands share one elevation.
        var exe = Path.GetFileName(ExecutablePath);
        var script =
            $"advfirewall firewall delete rule name=\"{exe}\"\n" +
            $"advfirewall firewall delete rule name=\"{RuleName}\"\n" +
            $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
            $"program=\"{ExecutablePath}\" profile=private enable=yes";
        return await RunElevatedScriptAsync(script);
    }

    /// <summary>
    /// Comprueba el firewall antes de anunciar/aceptar LAN y crea la regla inbound
    /// automáticamente cuando hace falta, sin preguntar antes.
    /// </summary>
    public async Task<FirewallCheckResult> EnsureLanPortsAllowedAsync(int udpPort, int tcpPort)
    {
        // The check is per program. The ports only appear in the log, and the rule created is not
        // port-scoped.
        var initial = GetStatus();
        AppLogger.Info($"Firewall: estado actual = {initial.State}, conflicto = {initial.HasConflict}");
        if (initial.State == FirewallAccessState.Allowed && !initial.HasConflict)
            return new FirewallCheckResult(true, "Firewall configurado correctamente.", false);

        AppLogger.Warn($"Firewall: estado {initial.State} (puertos UDP {udpPort}, TCP {tcpPort}), aplicando regla de entrada...");
        // Runs without asking the user first, so the UAC prompt is the only confirmation.
        var apply = await ApplyAllowRuleAsync();
        if (!apply.Ok)
            return new FirewallCheckResult(false, $"No se pudo configurar el firewall: {apply.Error}", true);

        // Re-read to confirm that the new rule took effect and that no conflict remains.
        var after = GetStatus();
        if (after.State != FirewallAccessState.Allowed || after.HasConflict)
            return new FirewallCheckResult(false, "El firewall sigue sin permitir la entrada en la red privada.", true);

        // RequiredElevation is true whenever the rule was applied, whether or not it succeeded.
        return new FirewallCheckResult(true, "Regla de firewall creada exitosamente.", true);
    }

    /// <summary>
    /// Ruta del ejecutable actual para usarla como programa de la regla.
    /// </summary>
    public string ExecutablePath { get; } =
        Environment.ProcessPath ?? string.Empty;

    /// <summary>
    /// Enumera las reglas del firewall (COM HNetCfg.FwPolicy2 → Rules). El acceso a
    /// Rules y Name se resuelve en tiempo de ejecución con dynamic; se omiten las
    /// reglas cuyo Name no se puede leer.
    /// </summary>
    private static IEnumerable<object> EnumerateRules()
    {
        // Lazy iterator; each enumeration creates a fresh policy object. A missing ProgID or any
        // COM failure yields no rules, which GetStatus reports as NoRule.
        var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
        if (t is null) yield break;

        object policy;
        try { policy = Activator.CreateInstance(t)!; }
        catch { yield break; }

        System.Collections.IEnumerable rules;
        try
        {
            dynamic p  = policy;
            dynamic to = p.Rules;
            rules = (System.Collections.IEnumerable)to;
        }
        catch { yield break; }

        foreach (var rule in rules)
        {
            object r;
            // Probing Name drops rules whose COM properties can't be read.
            try { r = rule; dynamic d = r; _ = d.Name; }
            catch { continue; }
            yield return r;
        }
    }

    /// <summary>
    /// Verb runas requires UseShellExecute; the shell then shows the UAC prompt.
    /// </summary>
    private static async Task<FirewallOpResult> RunElevatedAsync(string arguments) =>
        await RunElevatedProcessAsync(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas"
        });

    /// <summary>
    /// Ejecuta varios comandos <c>netsh</c> en un script temporal con un único UAC.
    /// Cada línea del script se interpreta como una orden independiente.
    /// </summary>
    private static async Task<FirewallOpResult> RunElevatedScriptAsync(string script)
    {
        // A unique name per call keeps concurrent scripts from overwriting each other.
        var file = Path.Combine(Path.GetTempPath(), $"drametia-netsh-{Guid.NewGuid():N}.sh");
        try
        {
            await File.WriteAllTextAsync(file, script);
            return await RunElevatedProcessAsync(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = "-f \"" + file + "\"",
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (Exception ex)
        {
            return new FirewallOpResult(false, ex.Message);
        }
        finally
        {
            // Runs only after netsh has exited, since the process is awaited, so the script still
            // exists while netsh reads it.
            try { File.Delete(file); } catch { /* best effort */ }
        }
    }

    private static async Task<FirewallOpResult> RunElevatedProcessAsync(ProcessStartInfo psi)
    {
        try
        {
            // With shell execute, Process.Start can return null when no new process is started.
            using var process = Process.Start(psi);
            if (process is null) return new FirewallOpResult(false, "No se pudo iniciar la gestión del firewall.");
            await process.WaitForExitAsync();
            // A non-zero netsh exit is reported together with its code.
            return process.ExitCode == 0
                ? new FirewallOpResult(true, null)
                : new FirewallOpResult(false, $"netsh terminó con el código {process.ExitCode}.");
        }
        catch (System.ComponentModel.Win32Exception w32) when (w32.NativeErrorCode == 1223)
        {
            // 1223 = ERROR_CANCELLED: el administrador rechazó la elevación
            return new FirewallOpResult(false, "Se canceló la confirmación de administrador.");
        }
        catch (Exception ex)
        {
            return new FirewallOpResult(false, ex.Message);
        }
    }
}
