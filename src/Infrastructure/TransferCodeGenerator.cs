/*
 * Builds an eight-character code from cryptographic random bytes, formatted as two groups of four
 * joined by a hyphen, for example ABCD-EF23.
 */
using System.Security.Cryptography;

namespace Drametia.Infrastructure;

public static class TransferCodeGenerator
{
    // Sin caracteres ambiguos (0/O, 1/I/L) para facilitar su lectura.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string Generate()
    {
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        Span<char> chars = stackalloc char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            // Each random byte selects one of the 31 alphabet characters.
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];
        }

        return new string(chars[..4]) + "-" + new string(chars[4..]);
    }
}
