/*
 * Turns a JSON envelope into a game package manifest that passes strict checks, and throws
 * GameAccessException with a short code on any failure. The public ParseSigned supplies a fixed
 * embedded key. The internal overload takes the key as a parameter. Both bound the input and pass
 * the outer JSON to GameAccessProtocol.Verify, then validate each field of the document it
 * returns. Every file path goes through SafeRelativePath. ContentIdentity.Validate applies the
 * same version pattern and similar checks to an identity record.
 */
using System.Text.Json;

namespace Lanrenix.GameAccess;

public sealed record GamePackageManifest(
    string GameId,
    string Version,
    string EntryPoint,
    long PackageSize,
    string PackageSha256,
    IReadOnlyList<GamePackageFile> Files)
{
    public static GamePackageManifest ParseSigned(
        string envelope,
        string expectedGame,
        string nonce,
        long requestElapsedMilliseconds)
        => ParseSigned(
            envelope,
            expectedGame,
            nonce,
            requestElapsedMilliseconds,
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA594Pc/X1oAtdfA14OnLfhMRRsVeqGaBXePBl+pn3JNv93EDp4SwGzS2GHddscIFkHmeV+6m9D4ffB2Eg3JVi4dJupY09KFoD5snMsw6hFz7WS9sl6IinvH57QWPKujAziENNpnrMCJg45MUgisokpahDBA8pJFmx8S0SotAu6H+oPV9tO4ttrSVKY/M2QSR2aXq9Peta0+EFaxD3ZS/1BUmcTSz3Z10tZAIxbGXPZ1fcd4yihkq67XTV+bfLwA6bsEdUxQgGQgul0X5BoZc5YUn4bevCVwKvJn3aILO7zIceiZuEZXonAUpDYeHaIE2PQpU065QEwixYlnbk2ktIQQIDAQAB");

    internal static GamePackageManifest ParseSigned(
        string envelope,
        string expectedGame,
        string nonce,
        long elapsed,
        string publicKey)
    {
        // Cheap checks run before any parsing: the envelope is capped at 4 MiB, the elapsed time
        // must be 0 to 15000, and the nonce must match the Hex pattern.
        if (envelope.Length > 4194304 ||
            elapsed < 0 || elapsed > 15000 || !GameAccessProtocol.Hex.IsMatch(nonce))
        {
            throw new GameAccessException("invalid_manifest");
        }
        using var outer = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = 16 });
        // Verify gets the parsed outer root, the key and a 3145728-byte limit. Every later field
        // is read from the document it returns, not from the outer envelope.
        using var verified = GameAccessProtocol.Verify(outer.RootElement, publicKey, 3145728);
        var root = verified.RootElement;
        GameAccessProtocol.Shape(root, "v", "aud", "game_id", "version", "entry_point", "package", "files", "nonce", "issued_ms");
        var version = GameAccessProtocol.String(root, "version");
        var entry = GameAccessProtocol.String(root, "entry_point");
        // The game_id and nonce must equal the caller's values exactly. The version must look like
        // 1.2.3 or 1.2.3-beta.1. A version of 1.2 is rejected.
        if (GameAccessProtocol.Integer(root, "v") != 1 ||
            GameAccessProtocol.String(root, "aud") != "lanrenix-game-package" ||
            GameAccessProtocol.String(root, "game_id") != expectedGame ||
            !GameAccessProtocol.GameId.IsMatch(expectedGame) ||
            GameAccessProtocol.String(root, "nonce") != nonce ||
            GameAccessProtocol.Integer(root, "issued_ms") is < 1 or > 253402300799000 ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                version,
                @"\A\d+\.\d+\.\d+(?:-[a-z0-9.-]+)?\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new GameAccessException("invalid_manifest");
        }
        // SafeRelativePath throws on a bad entry, so its return value is not needed here. The .exe
        // suffix test ignores case.
        SafeRelativePath(entry);
        if (!entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new GameAccessException("invalid_entry_point");
        }

        var package = root.GetProperty("package");
        GameAccessProtocol.Shape(package, "size", "sha256");
        var packageSize = GameAccessProtocol.Integer(package, "size");
        var packageSha = GameAccessProtocol.String(package, "sha256");
        // The package size must be between 1 byte and 4 GiB.
        if (packageSize is < 1 or > 4294967296 ||
            !GameAccessProtocol.Hex.IsMatch(packageSha))
        {
            throw new GameAccessException("invalid_manifest");
        }
        var filesValue = root.GetProperty("files");
        if (filesValue.ValueKind != JsonValueKind.Array ||
            filesValue.GetArrayLength() is < 1 or > 10000)
        {
            throw new GameAccessException("invalid_manifest");
        }
        var files = new List<GamePackageFile>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var item in filesValue.EnumerateArray())
        {
            GameAccessProtocol.Shape(item, "path", "size", "sha256");
            var path = GameAccessProtocol.String(item, "path");
            var sha = GameAccessProtocol.String(item, "sha256");
            SafeRelativePath(path);
            var size = GameAccessProtocol.Integer(item, "size");
            // A file may be 0 bytes, and at most 2 GiB. The files together may reach 8 GiB. With
            // at most 10000 files of 2 GiB each, the running total stays far below the long limit.
            // A repeated path makes Add return false, and this comparison ignores case.
            if (size is < 0 or > 2147483648 ||
                !GameAccessProtocol.Hex.IsMatch(sha) || !paths.Add(path) ||
                (total += size) > 8589934592)
            {
                throw new GameAccessException("invalid_manifest");
            }
            files.Add(new GamePackageFile(path, size, sha));
        }
        // The set ignores case, so an entry of Game.EXE matches a listed game.exe.
        if (!paths.Contains(entry))
        {
            throw new GameAccessException("missing_entry_point");
        }
        // Each prefix ending before a slash is looked up as a file. With paths "data" and
        // "data/x.bin", the prefix "data" is found, so a file would also have to be a directory.
        foreach (var path in paths)
        {
            var slash = path.IndexOf('/');
            while (slash >= 0)
            {
                if (paths.Contains(path[..slash])) throw new GameAccessException("path_collision");
                slash = path.IndexOf('/', slash + 1);
            }
        }
        return new GamePackageManifest(expectedGame, version, entry, packageSize, packageSha, files.AsReadOnly());
    }

    public static string SafeRelativePath(string value)
    {
        // A path must be 1 to 220 characters, relative and slash-separated. Backslashes, colons
        // and wildcard or quote characters are refused.
        if (value.Length is < 1 or > 220 || value.IndexOfAny(new[] { '\\', ':', '<', '>', '"', '|', '?', '*', '\0' }) >= 0 ||
            value.StartsWith('/'))
        {
            throw new GameAccessException("unsafe_path");
        }
        foreach (var part in value.Split('/'))
        {
            // Empty, "." and ".." segments are refused, as are segments ending in a space or a dot
            // and segments with control characters. The device-name test looks at the text before
            // the first dot, so "nul.txt" and "COM1.log" fail but "com10" passes.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.') ||
                part.Any(c => c < ' ') ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    part.Split('.')[0],
                    "\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                throw new GameAccessException("unsafe_path");
            }
        }
        return value;
    }
}

public sealed record ContentIdentity(string GameId, string Version, string PackSha256, string KeyId)
{
    /// <summary>
    /// The version is capped at 220 characters before the regex runs. The pack hash and key id must
    /// match the Hex and Identity patterns.
    /// </summary>
    internal void Validate()
    {
        if (!GameAccessProtocol.GameId.IsMatch(GameId) || Version.Length > 220 ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                Version,
                @"\A\d+\.\d+\.\d+(?:-[a-z0-9.-]+)?\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
            !GameAccessProtocol.Hex.IsMatch(PackSha256) || !GameAccessProtocol.Identity.IsMatch(KeyId))
        {
            throw new GameAccessException("invalid_content_identity");
        }
    }
}
