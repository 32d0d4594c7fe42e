using System;
using System.Security.Cryptography;

namespace Drametia.Services;

/// <summary>
/// SHA-256 helper.
/// The incremental session makes it possible to hash while streaming,
/// so files do not have to be buffered in memory to be verified.
/// </summary>
public interface IHashService
{
    /// <summary>One-shot hash of a byte array.</summary>
    string ComputeHex(ReadOnlySpan<byte> data);

    /// <summary>Creates an incremental hash session over file chunks.</summary>
    IncrementalHashSession CreateIncremental();
}
