namespace Drametia.Services.Implementation;

/// <summary>
/// Señal interna del sender: hay que descartar el DataChannel actual y
/// negociar uno nuevo (nueva oferta + nuevo canal).
/// </summary>
internal sealed class ReconnectNeededException : Exception
{
    /// <summary>
    /// It carries no data beyond an optional message; the type itself is the signal.
    /// </summary>
    public ReconnectNeededException() { }

    public ReconnectNeededException(string message) : base(message) { }
}
