using QuasaVo.Core.Models;
using System.Security.Cryptography;

namespace QuasaVo.Core.Licence;

/// <summary>Offline validator for locally distributed licence keys.</summary>
/// <remarks>
/// Key format - 12 bytes total:
/// <code>
/// Tier      : 1 byte  ('P' = Pro, anything else = Personal)
/// ExpiryDays: 3 bytes (days since 1970-01-01 epoch; 0 = lifetime)
/// Signature : 8 bytes = first 8 bytes of HMACSHA256(secret, first 4 bytes)
/// </code>
/// The 12 bytes are encoded as RFC 4648 Base32 (no padding), grouped as:
/// EVKP-XXXX-XXXX-XXXX-XXXX
/// Never log raw keys.
/// </remarks>
public static class LicenceKeyValidator
{
    private const string Prefix = "EVKP-";

    /// <summary>Validates a raw licence key string.</summary>
    /// <param name="rawKey">User submitted key. Grouping and case are normalised internally.</param>
    /// <param name="hmacSecret">Hex encoded shared secret.</param>
    /// <returns><see cref="LicenceActivationResult"/>.</returns>
    public static LicenceActivationResult Validate(string rawKey, string hmacSecret)
    {
        try
        {
            // A null key throws here and, like any exception below, becomes InvalidKey through the
            // catch.
            var normalized = rawKey.Trim().ToUpperInvariant();
            if (normalized.StartsWith(Prefix, StringComparison.Ordinal))
            {
                normalized = normalized[Prefix.Length..];
            }
            normalized = normalized.Replace("-", string.Empty);
            // 20 Base32 characters carry 100 bits, enough for the 96-bit payload of 12 bytes; the
            // 4 spare bits are dropped.
            if (normalized.Length != 20)
            {
                return LicenceActivationResult.Fail(LicenceActivationError.InvalidKey);
            }

            var payload = Base32Decode(normalized);
            if (payload == null || payload.Length != 12)
            {
                return LicenceActivationResult.Fail(LicenceActivationError.InvalidKey);
            }

            var payloadBytes = payload[..4];
            var receivedSig = payload[4..];

            // A secret that is not valid hex throws and is reported as InvalidKey.
            using var hmac = new HMACSHA256(Convert.FromHexString(hmacSecret));
            var expectedSig = hmac.ComputeHash(payloadBytes)[..8];
            // Fixed-time comparison keeps the check's timing independent of how many signature
            // bytes match.
            if (!CryptographicOperations.FixedTimeEquals(receivedSig, expectedSig))
            {
                return LicenceActivationResult.Fail(LicenceActivationError.InvalidKey);
            }

            // The tier byte is covered by the signature, so it cannot change without failing the
            // check above.
            var tier = payloadBytes[0] == (byte)'P' ? LicenceTier.Pro : LicenceTier.Personal;

            // Big-endian 24-bit day count: bytes 0x00, 0x4E, 0x20 give 20000 days.
            var days = (payloadBytes[1] << 16) | (payloadBytes[2] << 8) | payloadBytes[3];
            DateTimeOffset? expiry = days == 0 ? null : DateTimeOffset.UnixEpoch.AddDays(days);

            // Expiry falls at midnight UTC starting that day, and the key is still accepted at
            // that exact instant.
            if (expiry.HasValue && DateTimeOffset.UtcNow > expiry.Value)
            {
                return LicenceActivationResult.Fail(LicenceActivationError.KeyExpired);
            }

            return LicenceActivationResult.Success(tier, expiry);
        }
        catch
        {
            return LicenceActivationResult.Fail(LicenceActivationError.InvalidKey);
        }
    }

    private const string Base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private static readonly byte[] Base32Lookup = BuildLookup();

    private static byte[]? Base32Decode(string input)
    {
        var outputLen = input.Length * 5 / 8;
        var output = new byte[outputLen];
        var buffer = 0;
        var bitsLeft = 0;
        var idx = 0;

        foreach (var ch in input)
        {
            // Characters above 255 throw out of range here, which also ends as InvalidKey.
            var val = Base32Lookup[ch];
            if (val == 0xFF)
            {
                return null;
            }

            buffer = (buffer << 5) | val;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                if (idx >= outputLen)
                {
                    return null;
                }

                output[idx++] = (byte)(buffer >> bitsLeft);
                buffer &= (1 << bitsLeft) - 1;
            }
        }

        return idx == outputLen ? output : null;
    }

    private static byte[] BuildLookup()
    {
        var table = new byte[256];
        Array.Fill(table, (byte)0xFF);
        for (var i = 0; i < Base32Chars.Length; i++)
        {
            table[Base32Chars[i]] = (byte)i;
        }

        return table;
    }
}
