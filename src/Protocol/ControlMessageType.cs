namespace Drametia.Protocol;

/// <summary>Tipo de mensaje de control.</summary>
public enum ControlMessageType
{
    /// <summary>
    /// The order follows one transfer: handshake, per-chunk begin, end and ack, per-file
    /// completion, then final confirmation. Cancel, FileCancel and Error can arrive at any point.
    /// </summary>
    Hello,              // Emisor → receptor (al abrirse el canal)
    HelloAck,           // Receptor → emisor
    Resume,             // Receptor → emisor (estado)
    ChunkBegin,         // Emisor → receptor
    ChunkEnd,           // Emisor → receptor
    ChunkAck,           // Receptor → emisor
    FileComplete,       // Emisor → receptor (tras todos los trozos)
    FileAck,            // Receptor → emisor
    TransferComplete,   // Emisor → receptor (confirmación final)
    Cancel,             // en ambos sentidos (toda la transferencia)
    FileCancel,         // en ambos sentidos (quitar un archivo)
    Error               // en ambos sentidos
}
