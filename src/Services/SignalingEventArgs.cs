namespace Drametia.Services;

/// <summary>
/// Mensaje de señalización ya decodificado, listo para enrutarse por <c>TransferId</c>.
/// </summary>
/// <param name="Kind">Indica el tipo de señalización que envió el host (SDP o candidato ICE).</param>
/// <param name="TransferId">Identifica la transferencia/conexión de escritorio a la que pertenece el mensaje.</param>
/// <param name="Sdp">Descripción de sesión SDP, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.RemoteDescription"/>.</param>
/// <param name="SdpType">Tipo del SDP recibido, por ejemplo <c>offer</c> o <c>answer</c>; presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.RemoteDescription"/>.</param>
/// <param name="Candidate">Cadena del candidato ICE remoto, presente cuando <see cref="Kind"/> es <see cref="SignalingMessageKind.RemoteCandidate"/>.</param>
/// <param name="CandidateMid">Identificador de medio al que aplica el candidato ICE remoto (para ordenarlo en el PeerConnection remoto).</param>
/// <param name="Error">Cuando no es nulo, el mensaje llegó desenvuelto <c>{ "error": "..." }</c>: el
/// motivo con que el servidor cerró la transferencia; los demás campos no aplican.</param>
public sealed record SignalingEventArgs(
    SignalingMessageKind Kind,
    Guid TransferId,
    string? Sdp = null,
    string? SdpType = null,
    string? Candidate = null,
    string? CandidateMid = null,
    string? Error = null);
