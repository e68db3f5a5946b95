using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zensavex.Application.Services.ZensavexServer;

///
/// Opening a compact JWE — RFC 7516 — the one direction Zensavex has:
/// the challenge arrives sealed to the device key, and the box opens
/// it or announces it cannot.
///
/// Algorithms are fixed: RSA-OAEP-256 wraps the content key and
/// A256GCM seals the content. The header must carry exactly alg, enc
/// and the kid of the key it was sealed to, so a seal meant for another
/// key is refused before any cipher runs.
///
/// Decryption has exactly one answer on failure, whatever went wrong.
///
public static class ZensavexServerJwe
{
    /// The only key wrapping Zensavex will work with.
    public const string KeyEncryption = "RSA-OAEP-256";

    /// The only content encryption Zensavex will work with.
    public const string ContentEncryption = "A256GCM";

    /// Anything longer than this is refused before it is parsed.
    private const int MaxCompactLength = 512 * 1024;

    private const int ContentKeyBytes = 32;
    private const int IvBytes = 12;
    private const int TagBytes = 16;

    ///
    /// Opens compact. kid is the Zensavex's own public key id; a header
    /// naming any other key is refused even while it parses.
    /// Returns the plaintext — the caller zeroes what it reads.
    ///
    public static byte[] Decrypt(RSA privateKey, string kid, string compact)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentException.ThrowIfNullOrEmpty(kid);

        // The length cap is applied before Split, so a huge input is refused without being copied
        // into parts.
        if (string.IsNullOrEmpty(compact) || compact.Length > MaxCompactLength)
        {
            throw Refused();
        }

        string[] parts = compact.Split('.');
        // Compact JWE has five segments. Each must be non-empty here, so a JWE with an empty
        // encrypted-key segment is also refused.
        if (parts.Length != 5
            || parts.Any(p => p.Length == 0 || !Base64Url.IsValid(p.AsSpan())))
        {
            throw Refused();
        }

        // The header is checked before any key material is decoded, so a JWE for another kid or
        // algorithm never reaches RSA.
        CheckHeader(parts[0], kid);

        byte[] wrappedKey = Base64Url.DecodeFromChars(parts[1].AsSpan());
        byte[] iv = Base64Url.DecodeFromChars(parts[2].AsSpan());
        byte[] ciphertext = Base64Url.DecodeFromChars(parts[3].AsSpan());
        byte[] tag = Base64Url.DecodeFromChars(parts[4].AsSpan());

        // These lengths are checked here as well as in DecryptContent, so RSA is not run for a
        // message that would fail anyway.
        if (iv.Length != IvBytes || tag.Length != TagBytes)
        {
            throw Refused();
        }

        byte[] contentKey;
        try
        {
            contentKey = privateKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        catch (CryptographicException ex)
        {
            // Padding check, hash check, wrong length: all one answer,
            // since saying which is an answer an attacker keeps.
            throw Refused(); // @suppress-exception: padding details stay inside
        }

        try
        {
            // OAEP can unwrap a key of any length; only a 32-byte key fits A256GCM.
            if (contentKey.Length != ContentKeyBytes)
            {
                throw Refused();
            }

            return DecryptContent(parts[0], contentKey, iv, ciphertext, tag);
        }
        finally
        {
            // The content key is cleared on both the return path and the refusal path.
            CryptographicOperations.ZeroMemory(contentKey);
        }
    }

    ///
    /// The content half alone. iv, ciphertext and tag are raw bytes;
    /// encodedHeader is the encoded header, since it is the Associated
    /// Data and travels the wire in base64url.
    ///
    public static byte[] DecryptContent(
        string encodedHeader,
        ReadOnlySpan<byte> contentKey,
        ReadOnlySpan<byte> iv,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag)
    {
        ArgumentException.ThrowIfNullOrEmpty(encodedHeader);

        if (contentKey.Length != ContentKeyBytes
            || iv.Length != IvBytes
            || tag.Length != TagBytes)
        {
            throw Refused();
        }

        // RFC 7516 uses the ASCII bytes of the encoded header as AAD, not the decoded JSON, so the
        // header cannot be altered without failing the tag.
        byte[] aad = Encoding.ASCII.GetBytes(encodedHeader);
        byte[] plain = new byte[ciphertext.Length];

        try
        {
            using AesGcm gcm = new(contentKey, TagBytes);
            gcm.Decrypt(iv, ciphertext, tag, plain, aad);
            return plain;
        }
        catch (CryptographicException ex)
        {
            // A failed tag can leave partly written output, so the buffer is cleared before the
            // refusal.
            CryptographicOperations.ZeroMemory(plain);
            throw Refused(); // @suppress-exception: tag check stays inside
        }
    }

    private static void CheckHeader(string encodedHeader, string kid)
    {
        try
        {
            using JsonDocument header = JsonDocument.Parse(
                Base64Url.DecodeFromChars(encodedHeader.AsSpan()));

            JsonElement root = header.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 3
                || !Is(root, "alg", KeyEncryption)
                || !Is(root, "enc", ContentEncryption)
                || !Is(root, "kid", kid))
            {
                throw Refused();
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw Refused(); // @suppress-exception: header detail stays inside
        }
    }

    private static bool Is(JsonElement root, string name, string value) =>
        root.TryGetProperty(name, out JsonElement field)
        && field.ValueKind == JsonValueKind.String
        && string.Equals(field.GetString(), value, StringComparison.Ordinal);

    private static ZensavexServerJweException Refused() =>
        new(
            "The encrypted message is not one Zensavex can open with this device's key.");
}
