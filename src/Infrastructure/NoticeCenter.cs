namespace Drametia.Infrastructure;

/// <summary>
/// Vía simple para lanzar avisos/errores desde cualquier capa (servicios, ViewModels)
/// sin acoplarlos a la UI. La ventana principal suscribe y los muestra al usuario.
/// </summary>
public static class NoticeCenter
{
    public static event Action<string>? Notify;

    public static void Show(string message)
    {
        AppLogger.Info("Aviso: " + message);
        // Handlers run on the caller's thread; with no subscriber the notice only reaches the log.
        Notify?.Invoke(message);
    }
}
