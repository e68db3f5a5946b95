using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensavex.Application.Services.ZensavexServer;

///
/// The 3072-bit RSA keypair this Zensavex holds for one server — the one
/// thing that stands between an encrypted message and the reading of it.
///
/// The exponent is always exactly 65537, and unwrapping uses SHA-256.
/// The private key leaves in the portable PKCS#8 form for storage and
/// the public key in the JWK form for the directory. Both forms are
/// built here, so persistence knows nothing about keys.
///
public sealed class ZensavexServerDeviceKey : IDisposable
{
    /// The only size a secret is ever made at.
    public const int Bits = 3072;

    private readonly RSA _rsa;

    private ZensavexServerDeviceKey(RSA rsa)
    {
        _rsa = rsa;
        RSAParameters p = rsa.ExportParameters(includePrivateParameters: false);
        // The modulus is trimmed before encoding so a leading sign byte never reaches N; the kid
        // is hashed from this N, so both must see the same bytes.
        N = Base64Url.EncodeToString(TrimLeadingZeros(p.Modulus!));
        Kid = ThumbprintOf(N);
    }

    /// The public modulus, base64url without padding.
    public string N { get; }

    /// This key's kid — the RFC 7638 thumbprint of N.
    public string Kid { get; }

    ///
    /// Makes a fresh keypair with the exponent 65537. RSA.Create can
    /// hand back another exponent with third-party providers; since
    /// exponents cannot be chosen, only refused, a refused key is
    /// simply thrown away and generation tried again. A provider that
    /// never yields 65537 is reported rather than looped on.
    ///
    public static ZensavexServerDeviceKey Generate()
    {
        // Three tries at most. A provider that keeps giving a different exponent ends in the throw
        // below rather than an endless loop.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            RSA rsa = RSA.Create(Bits);
            if (HasStandardExponent(rsa)) return new ZensavexServerDeviceKey(rsa);
            // A refused key is disposed at once, so its private half is not kept waiting for the
            // collector.
            rsa.Dispose();
        }

        throw new CryptographicException(
            "This system made no RSA key with the exponent 65537.");
    }

    ///
    /// Rebuilds a key from its stored PKCS#8 form. Anything that cannot
    /// be read back as this device's exact key — corrupt, another size,
    /// another exponent — is a refusal, since a silent substitution
    /// would orphan every server this key was registered with.
    ///
    public static ZensavexServerDeviceKey Import(string exported)
    {
        ArgumentException.ThrowIfNullOrEmpty(exported);

        // The instance is made before the try so every failure path below can dispose it.
        RSA rsa = RSA.Create();
        try
        {
            byte[] der = Convert.FromBase64String(exported);
            try
            {
                rsa.ImportPkcs8PrivateKey(der, out _);
            }
            finally
            {
                // The DER holds the private key; it is cleared whether or not the import
                // succeeded.
                CryptographicOperations.ZeroMemory(der);
            }

            // Size and exponent are checked after import; a well-formed PKCS#8 of another shape is
            // still refused.
            if (rsa.KeySize != Bits || !HasStandardExponent(rsa))
            {
                throw new CryptographicException(
                    "The stored device key is not an RSA-3072 key with the exponent 65537.");
            }

            return new ZensavexServerDeviceKey(rsa);
        }
        catch (FormatException)
        {
            rsa.Dispose();
            throw new CryptographicException("The stored device key is not base64.");
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    ///
    /// The private key in its portable form — PKCS#8, base64, standard
    /// padding — for storage. The caller seals this; it is the secret.
    ///
    public string Export()
    {
        byte[] der = _rsa.ExportPkcs8PrivateKey();
        try
        {
            return Convert.ToBase64String(der);
        }
        finally
        {
            // Only the byte copy is cleared; the returned base64 string still holds the key and
            // cannot be zeroed.
            CryptographicOperations.ZeroMemory(der);
        }
    }

    ///
    /// The public key in the form the directory carries: n as
    /// unpadded base64url, e exactly AQAB, with alg and use beside them.
    ///
    public JsonObject PublicJwk() => new()
    {
        ["kty"] = "RSA",
        ["n"] = N,
        ["e"] = "AQAB",
        ["alg"] = "RSA-OAEP-256",
        ["use"] = "enc",
    };

    ///
    /// Opens a compact JWE sealed to this key — RSA-OAEP-256 wrapping
    /// A256GCM. A refusal is ZensavexServerJweException.
    /// Returns the recovered bytes. The caller reads and then clears
    /// them.
    ///
    public byte[] Decrypt(string compactJwe) =>
        ZensavexServerJwe.Decrypt(_rsa, Kid, compactJwe);

    ///
    /// Opens one challenge and returns its nonce.
    ///
    /// The plaintext is two fields and nothing else; anything beyond
    /// that, or not shaped like a nonce, is refused rather than read.
    ///
    public string ChallengeNonce(string challenge)
    {
        byte[] plain = Decrypt(challenge);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(plain);
            JsonElement root = doc.RootElement;
            // Exactly two members: a third field, even a harmless one, fails the count before
            // either value is read.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 2
                || !root.TryGetProperty("v", out JsonElement v)
                || v.ValueKind != JsonValueKind.String
                || v.GetString() != "zensavex-key-challenge-1"
                || !root.TryGetProperty("nonce", out JsonElement nonce)
                || nonce.ValueKind != JsonValueKind.String
                || nonce.GetString() is not { Length: 43 } unpadded
                || !Base64Url.IsValid(unpadded.AsSpan()))
            {
                throw new ZensavexServerJweException(
                    "The server's key challenge is not one Zensavex answers.");
            }

            return unpadded;
        }
        catch (JsonException)
        {
            throw new ZensavexServerJweException(
                "The server's key challenge is not one Zensavex answers.");
        }
        finally
        {
            // The plaintext is cleared on every path, including the refusals thrown above.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Dispose() => _rsa.Dispose();

    /// kid: RFC 7638 thumbprint of N — RSA members sorted, no whitespace.
    public static string ThumbprintOf(string n)
    {
        // RFC 7638 needs members in lexicographic order with no whitespace; e is fixed at AQAB
        // because every key here has exponent 65537. Serialize adds the quotes and escaping around
        // n.
        string canonical = "{\"e\":\"AQAB\",\"kty\":\"RSA\",\"n\":" + JsonSerializer.Serialize(n) + "}";
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool HasStandardExponent(RSA rsa)
    {
        byte[]? exponent = TrimLeadingZeros(rsa.ExportParameters(false).Exponent);
        // After trimming, 65537 is the three bytes 01 00 01.
        return exponent is { Length: 3 }
            && exponent[0] == 0x01 && exponent[1] == 0x00 && exponent[2] == 0x01;
    }

    private static byte[] TrimLeadingZeros(byte[] value)
    {
        int start = 0;
        // The loop stops one short of the end, so an all-zero value keeps one byte and is never
        // emptied.
        while (start < value.Length - 1 && value[start] == 0)
        {
            start++;
        }

        return start == 0 ? value : value[start..];
    }
}

/// An encrypted message Zensavex cannot open — the catch-all refusal.
public sealed class ZensavexServerJweException : CryptographicException
{
    public ZensavexServerJweException(string message) : base(message)
    {
    }
}
