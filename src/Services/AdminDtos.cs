namespace Drametia.Services;

/// <summary>Usuario tal como lo lista <c>GET /api/admin/users</c>.</summary>
public sealed class AdminUserDto
{
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to user when the server omits the role.
    /// </summary>
    public string Role { get; set; } = "user";
    public List<string> Permissions { get; set; } = new();
    public bool Disabled { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Null when no last login is given.
    /// </summary>
    public DateTimeOffset? LastLoginAtUtc { get; set; }
}

/// <summary>Entrada del registro de auditoría (<c>GET /api/admin/audit</c>).</summary>
public sealed class AuditEntryDto
{
    public long Id { get; set; }
    public string Actor { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Target { get; set; }
    public string? Ip { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}

/// <summary>
/// Datos para actualizar una cuenta existente; los campos omitidos no se tocan.
/// </summary>
public sealed class AdminUserUpdate
{
    /// <summary>Nuevo rol (<c>admin</c> o <c>user</c>), o <c>null</c> para no cambiarlo.</summary>
    public string? Role { get; set; }

    /// <summary>Suspende (<c>true</c>) o reactiva (<c>false</c>) la cuenta, o <c>null</c> para no cambiar el estado.</summary>
    public bool? Disabled { get; set; }

    /// <summary>Fuerza (<c>true</c>) o retira (<c>false</c>) el cambio de contraseña al siguiente inicio, o <c>null</c> para no cambiarlo.</summary>
    public bool? MustChangePassword { get; set; }

    /// <summary>Nueva contraseña (mínimo 8 caracteres), o <c>null</c> para no cambiarla.</summary>
    public string? Password { get; set; }

    /// <summary>Permisos de navegación para usuarios sin permiso de administración; si no es <c>null</c>, reemplaza al conjunto anterior.</summary>
    public List<string>? Permissions { get; set; }
}

/// <summary>
/// Resultado de una petición de administración sin cuerpo de respuesta relevante.
/// </summary>
public sealed class AdminResult
{
    /// <summary>Indica si la operación se completó correctamente.</summary>
    public bool IsSuccess { get; }

    /// <summary>Código de estado HTTP devuelto por el servidor de signaling.</summary>
    public int StatusCode { get; }

    /// <summary>Descripción del error humana (en castellano) cuando <see cref="IsSuccess"/> es false.</summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Private so that only Success and Fail build results, keeping IsSuccess, StatusCode and
    /// ErrorMessage consistent.
    /// </summary>
    private AdminResult(bool isSuccess, int statusCode, string? errorMessage)
    {
        IsSuccess = isSuccess;
        StatusCode = statusCode;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Success carries status 0, not the real HTTP code.
    /// </summary>
    public static AdminResult Success() => new AdminResult(true, 0, null);

    public static AdminResult Fail(int statusCode, string? errorMessage) => new AdminResult(false, statusCode, errorMessage);
}

/// <summary>
/// Resultado de una petición de administración con un cuerpo de respuesta de tipo <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">Tipo devuelto por el servidor en caso de éxito.</typeparam>
public sealed class AdminResult<T> where T : class
{
    /// <summary>Indica si la operación se completó correctamente.</summary>
    public bool IsSuccess { get; }

    /// <summary>Código de estado HTTP devuelto por el servidor de signaling.</summary>
    public int StatusCode { get; }

    /// <summary>Descripción del error humana (en castellano) cuando <see cref="IsSuccess"/> es false.</summary>
    public string? ErrorMessage { get; }

    /// <summary>Cuerpo de la respuesta cuando <see cref="IsSuccess"/> es true; <c>null</c> en caso de fallo.</summary>
    public T? Data { get; }

    private AdminResult(bool isSuccess, int statusCode, string? errorMessage, T? data)
    {
        IsSuccess = isSuccess;
        StatusCode = statusCode;
        ErrorMessage = errorMessage;
        Data = data;
    }

    /// <summary>
    /// Data is stored as given; Success does not check it for null.
    /// </summary>
    public static AdminResult<T> Success(T data) => new AdminResult<T>(true, 0, null, data);

    /// <summary>
    /// A failure always has null Data.
    /// </summary>
    public static AdminResult<T> Fail(int statusCode, string? errorMessage) => new AdminResult<T>(false, statusCode, errorMessage, default);
}
