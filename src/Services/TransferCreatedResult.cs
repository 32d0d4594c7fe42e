/*
 * Returns a created transfer's Guid together with its HumanCode string.
 */
namespace Drametia.Services;

public sealed record TransferCreatedResult(Guid TransferId, string HumanCode);
