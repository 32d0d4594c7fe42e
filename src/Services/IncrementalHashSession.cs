/*
 * Feeds bytes in chunks into a single SHA-256 digest and returns it as lowercase hex.
 */
using System.Security.Cryptography;

namespace Drametia.Services;

public sealed class IncrementalHashSession : IDisposable
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public void Append(ReadOnlySpan<byte> data) => _hash.AppendData(data);

    public void Append(byte[] data, int offset, int count) => _hash.AppendData(data, offset, count);

    /// <summary>
    /// GetHashAndReset clears the state, so later appends start a fresh digest.
    /// </summary>
    public string FinalizeHex() => Convert.ToHexStringLower(_hash.GetHashAndReset());

    public void Dispose() => _hash.Dispose();
}
