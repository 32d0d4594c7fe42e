/*
 * Hashes a byte span with SHA-256 in one call and returns it as lowercase hex; CreateIncremental
 * returns a new IncrementalHashSession on each call.
 */
using System.Security.Cryptography;

namespace Drametia.Services.Implementation;

/// <summary>
/// Implementación SHA-256 de <see cref="IHashService"/>.
/// </summary>
public sealed class HashService : IHashService
{
    public string ComputeHex(ReadOnlySpan<byte> data)
    {
        var hash = SHA256.HashData(data);
        // The 32-byte digest becomes a 64-character lowercase hex string.
        return Convert.ToHexStringLower(hash);
    }

    public IncrementalHashSession CreateIncremental() => new();
}
