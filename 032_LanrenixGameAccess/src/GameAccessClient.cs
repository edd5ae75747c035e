/*
 * Holds the shared pieces of the game-access protocol: random tokens, SHA-256 hex digests, strict
 * checks on the shape of JSON responses, size-capped reading of HTTP bodies, and checking of
 * signed envelopes. Verify takes an envelope object, checks its exact fields, encodings and RSA
 * signature against the embedded key, and only then parses the payload as JSON. Every rejection
 * raised here is a GameAccessException carrying a short code.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanrenix.GameAccess;

/// <summary>Protocol-specific error.</summary>
public sealed class GameAccessException(string code) : Exception(code);

/// <summary>Decoded client-side access state.</summary>
public sealed record GameAccessState(bool Allowed, string ReasonCode, long RemainingMilliseconds, DateTimeOffset? ExpiresAt);

/// <summary>Client for the Lanrenix game-access protocol.</summary>
public static class GameAccessProtocol
{
    public const string BaseUrl = "https://access-server.example/trainer-test/";
    public const string PublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA594Pc/X1oAtdfA14OnLfhMRRsVeqGaBXePBl+pn3JNv93EDp4SwGzS2GHddscIFkHmeV+6m9D4ffB2Eg3JVi4dJupY09KFoD5snMsw6hFz7WS9sl6IinvH57QWPKujAziENNpnrMCJg45MUgisokpahDBA8pJFmx8S0SotAu6H+oPV9tO4ttrSVKY/M2QSR2aXq9Peta0+EFaxD3ZS/1BUmcTSz3Z10tZAIxbGXPZ1fcd4yihkq67XTV+bfLwA6bsEdUxQgGQgul0X5BoZc5YUn4bevCVwKvJn3aILO7zIceiZuEZXonAUpDYeHaIE2PQpU065QEwixYlnbk2ktIQQIDAQAB";
    /// <summary>
    /// The \A and \z anchors match the whole string with no trailing newline allowed. Hex is 64
    /// lowercase hex characters, the length produced by RandomToken and Hash.
    /// </summary>
    internal static readonly Regex Hex = new("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant), Identity = new("\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant), GameId = new("\\A[a-z][a-z0-9-]{0,47}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// 600,000 ms is ten minutes; 31,622,400,000 ms is 366 days.
    /// </summary>
    public const long MaximumLeaseMilliseconds = 600_000, MaximumLicenseMilliseconds = 31_622_400_000;
    public static string TicketDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanrenix", "GameLaunch");

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, so the result matches Hex.
    /// </summary>
    internal static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    internal static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(value))).ToLowerInvariant();
    internal static void Shape(JsonElement value, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new GameAccessException("invalid_response");
        var names = value.EnumerateObject().Select(x => x.Name).ToArray();
        // Equal counts, no duplicate names and no name outside the list together mean the object
        // has exactly the listed fields. For example, {"payload","payload"} fails the duplicate
        // check.
        if (names.Length != fields.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Except(fields, StringComparer.Ordinal).Any()) throw new GameAccessException("invalid_response");
    }
    /// <summary>
    /// GetProperty throws if the key is absent, so callers run Shape first. The kind check rejects
    /// numbers and null.
    /// </summary>
    internal static string String(JsonElement root, string key) { if (root.GetProperty(key).ValueKind != JsonValueKind.String) throw new GameAccessException("invalid_response"); return root.GetProperty(key).GetString()!; }
    /// <summary>
    /// TryGetInt64 rejects fractions and values outside the long range.
    /// </summary>
    internal static long Integer(JsonElement root, string key) { if (root.GetProperty(key).ValueKind != JsonValueKind.Number || !root.GetProperty(key).TryGetInt64(out var value)) throw new GameAccessException("invalid_response"); return value; }
    internal static JsonDocument Verify(JsonElement envelope, string publicKey, int maximumPayload)
    {
        Shape(envelope, "payload", "signature");
        var payloadEncoded = String(envelope, "payload");
        var signatureEncoded = String(envelope, "signature");
        // Cheap length checks run before decoding. (n+2)/3*4 is the base64 length of n bytes, so a
        // limit of 1000 allows 1336 characters. A 256-byte signature is always 344 characters.
        if (payloadEncoded.Length > (maximumPayload + 2) / 3 * 4 || signatureEncoded.Length != 344) throw new GameAccessException("invalid_signature");
        byte[] payload, signature;
        try { payload = Convert.FromBase64String(payloadEncoded); signature = Convert.FromBase64String(signatureEncoded); }
        catch (FormatException) { throw new GameAccessException("invalid_signature"); }
        // Re-encoding must reproduce the input exactly, which rejects non-canonical base64. Each
        // payload therefore has only one accepted text form.
        if (payload.Length > maximumPayload || signature.Length != 256 || Convert.ToBase64String(payload) != payloadEncoded || Convert.ToBase64String(signature) != signatureEncoded) throw new GameAccessException("invalid_signature");
        using RSA rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out var read);
        // The whole key must be consumed with no trailing bytes. A 2048-bit key matches the
        // 256-byte signature length.
        if (read != Convert.FromBase64String(publicKey).Length || rsa.KeySize != 2048 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new GameAccessException("invalid_signature");
        // The strict decoder throws on invalid UTF-8 rather than replacing it. The caller owns and
        // must dispose the returned document.
        return JsonDocument.Parse(new UTF8Encoding(false, true).GetString(payload), new JsonDocumentOptions { MaxDepth = 24 });
    }
    internal static async Task<byte[]> ReadBounded(HttpResponseMessage response, int maximum, CancellationToken cancellation)
    {
        // A missing Content-Length compares as false, so such bodies are checked only in the loop.
        if (response.Content.Headers.ContentLength > maximum) throw new GameAccessException("response_too_large");
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        for (int count; (count = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0;)
        {
            // The check runs before each write, so output never exceeds the maximum; a body of
            // exactly the maximum is accepted.
            if (output.Length + count > maximum) throw new GameAccessException("response_too_large");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}
