/*
 * Reports why a transfer failed, with an optional message that defaults to null.
 */
namespace Drametia.Services;

public sealed record TransferFailedEvent(TransferFailureReason Reason, string? Message = null);
