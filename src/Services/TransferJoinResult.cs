/*
 * Bundles what joining a transfer yields: its Guid, HumanCode, metadata and AuthToken string.
 */
using Drametia.Models;

namespace Drametia.Services;

public sealed record TransferJoinResult(Guid TransferId, string HumanCode, TransferMetadata Metadata, string AuthToken);
