using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanrenix.GameAccess;
public sealed partial class ProtectedContentSession {
    /// <summary>
    /// The pack is a 4-byte little-endian index length, the UTF-8 JSON index
    /// {"files":[{"path","size","offset","nonce","tag","sha256"}]}, then the ciphertexts, each at
    /// its offset from the end of the index. The whole file must hash to the identity's
    /// PackSha256. Any other shape throws invalid_content_pack and closes the file again.
    /// </summary>
    private ProtectedContentSession(string path, ContentIdentity identity, byte[] key, Func<bool> isAllowed) {
        identity.Validate();
        Identity = identity; this.key = key; this.isAllowed = isAllowed;
        source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try {
            fileLength = source.Length;
            if (Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant() != identity.PackSha256) Invalid();
            source.Position = 0;
            byte[] prefix = new byte[4]; if (fileLength < 4) Invalid(); source.ReadExactly(prefix);
            long length = BitConverter.ToUInt32(prefix, 0);
            if (length < 2 || length > MaximumIndex || 4 + length > fileLength) Invalid();
            byte[] index = new byte[length]; source.ReadExactly(index);
            contentStart = 4 + length;
            using var document = JsonDocument.Parse(new UTF8Encoding(false, true).GetString(index), new JsonDocumentOptions { MaxDepth = 8 });
            GameAccessProtocol.Shape(document.RootElement, "files");
            var files = document.RootElement.GetProperty("files");
            if (files.ValueKind != JsonValueKind.Array) Invalid();
            foreach (var item in files.EnumerateArray()) {
                GameAccessProtocol.Shape(item, "path", "size", "offset", "nonce", "tag", "sha256");
                string name = SafePath(GameAccessProtocol.String(item, "path")), sha = GameAccessProtocol.String(item, "sha256");
                long size = UnsignedInteger(item, "size"), offset = UnsignedInteger(item, "offset");
                // Each ciphertext must lie inside the content area.
                if (size > MaximumFile || offset > fileLength - contentStart - size || !GameAccessProtocol.Hex.IsMatch(sha)) Invalid();
                if (!rows.TryAdd(name, new Row(name, (int)size, offset, CanonicalBase64(GameAccessProtocol.String(item, "nonce"), 12), CanonicalBase64(GameAccessProtocol.String(item, "tag"), 16), sha))) Invalid();
            }
        } catch (Exception error) {
            source.Dispose();
            if (error is GameAccessException { Message: "unsafe_path" or "invalid_content_pack" or "invalid_content_identity" }) throw;
            throw new GameAccessException("invalid_content_pack");
        }
        // Checks access once a second; the first failure closes the session.
        expiry = new Timer(ExpiryTick, null, 1000, 1000);
    }
}
