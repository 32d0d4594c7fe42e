namespace Drametia.Infrastructure;

/// <summary>
/// Nested sections start as new objects, so a fresh instance has no null section.
/// </summary>
public sealed class AppSettings
{
    public SignalingSettings Signaling { get; set; } = new();

    public List<IceServerSettings> IceServers { get; set; } = new();

    public TransferSettings Transfer { get; set; } = new();

    public LanDiscoverySettings LanDiscovery { get; set; } = new();

    public IdentitySettings Identity { get; set; } = new();

    public string DownloadDirectory { get; set; } = string.Empty;

    public ReceiveSettings Receive { get; set; } = new();

    public AppearanceSettings Appearance { get; set; } = new();

    public bool LanVisible { get; set; } = true;

    /// <summary>El usuario ya omitió la configuración de las reglas del firewall.</summary>
    public bool FirewallSetupSkipped { get; set; }
}

public sealed class IdentitySettings
{
    public string Name { get; set; } = string.Empty;
}

public sealed class LanDiscoverySettings
{
    public int UdpPort { get; set; } = 47820;

    public int TcpPort { get; set; } = 47821;

    public int AnnounceIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// With the defaults, the TTL covers three announce intervals (15 s / 5 s).
    /// </summary>
    public int TtlSeconds { get; set; } = 15;

    public int CleanupIntervalSeconds { get; set; } = 2;

    /// <summary>Dirección a la que se envían los anuncios y consultas UDP (difusión por defecto).</summary>
    public string TargetAddress { get; set; } = "255.255.255.255";

    /// <summary>Puerto UDP de destino de anuncios y consultas; 0 = el mismo <see cref="UdpPort"/>.</summary>
    public int TargetPort { get; set; }
}

public sealed class SignalingSettings
{
    public string Url { get; set; } = string.Empty;

    public int ConnectionTimeoutSeconds { get; set; } = 15;

    public int ReconnectRetrySeconds { get; set; } = 3;
}

public sealed class IceServerSettings
{
    /// <summary>
    /// Kind defaults to stun; Username and Credential stay null unless set.
    /// </summary>
    public string Kind { get; set; } = "stun";

    public string Url { get; set; } = string.Empty;

    public string? Username { get; set; }

    public string? Credential { get; set; }
}

public sealed class TransferSettings
{
    /// <summary>
    /// With the defaults, a 1 MiB chunk splits into 16 fragments of 64 KiB, and the 32 MiB send
    /// window holds 32 chunks.
    /// </summary>
    public long ChunkSizeBytes { get; set; } = 1024 * 1024;

    public int FragmentSizeBytes { get; set; } = 64 * 1024;

    public long SendWindowBytes { get; set; } = 32L * 1024 * 1024;

    public int StatePersistSeconds { get; set; } = 5;

    public int PeerTimeoutSeconds { get; set; } = 120;
}

public sealed class AppearanceSettings
{
    /// <summary>Archivo del logo en Assets/.</summary>
    public string LogoFile { get; set; } = "Assets/Drametia-logo.png";

    /// <summary>Archivo del icono en Assets/.</summary>
    public string IconFile { get; set; } = "Assets/Drametia.ico";
}

public sealed class ReceiveSettings
{
    /// <summary>Acepta los archivos entrantes sin el diálogo de confirmación.</summary>
    public bool AutoAccept { get; set; }
}
