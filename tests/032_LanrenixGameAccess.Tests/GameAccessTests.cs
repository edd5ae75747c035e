/*
 * Exercises three parts of the game-access library through the GameAccessException codes they
 * throw, read from each exception's Message. The parts are path checks in
 * GamePackageManifest.SafeRelativePath, the size, nonce, timing, signature and shape checks of
 * ParseSigned, and ProtectedContentSession. The session tests write a real pack file to the temp
 * folder and derive the identity hash from its bytes. They then change one piece at a time, so
 * each refusal points at a single check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Lanrenix.GameAccess;
using Xunit;

public class SafeRelativePathTests
{
    /// <summary>
    /// Returns the message of the exception the path must raise; the assertion fails if the path is
    /// accepted or a different exception type is thrown.
    /// </summary>
    static string Code(string path) => Assert.Throws<GameAccessException>(() => GamePackageManifest.SafeRelativePath(path)).Message;

    [Fact]
    public void AcceptsAPlainRelativePathUnchanged() => Assert.Equal("data/level-1/map.bin", GamePackageManifest.SafeRelativePath("data/level-1/map.bin"));

    [Fact]
    public void RefusesDeviceNamesWhateverTheExtensionOrCase()
    {
        // The second case nests the name under a folder and writes it in upper case, so each
        // segment is checked whatever its case or extension.
        Assert.Equal("unsafe_path", Code("con.txt"));
        Assert.Equal("unsafe_path", Code("maps/LPT1.log"));
    }

    [Fact]
    public void RefusesTraversalAndEmptySegments()
    {
        Assert.Equal("unsafe_path", Code("../outside.bin"));
        // A single "." segment is refused like "..", and "a//b" counts as an empty segment.
        Assert.Equal("unsafe_path", Code("data/./x"));
        Assert.Equal("unsafe_path", Code("/rooted"));
        Assert.Equal("unsafe_path", Code("a//b"));
    }

    [Fact]
    public void RefusesATrailingDotOrSpace()
    {
        // "data /x" ends its first segment with a space, so the trailing check applies to every
        // segment, not only the last.
        Assert.Equal("unsafe_path", Code("data/name."));
        Assert.Equal("unsafe_path", Code("data /x"));
    }

    [Fact]
    public void RefusesBackslashesAndOtherReservedCharacters()
    {
        Assert.Equal("unsafe_path", Code("data\\x"));
        Assert.Equal("unsafe_path", Code("c:x"));
        // A single 221-character segment with no reserved characters is refused for its length
        // alone.
        Assert.Equal("unsafe_path", Code(new string('a', 221)));
    }
}

public class ParseSignedTests
{
    /// <summary>
    /// Sixty-four lowercase hex characters, the nonce shape these tests use wherever they want the
    /// nonce check to pass.
    /// </summary>
    static readonly string Nonce = new string('a', 64);
    /// <summary>
    /// The payload is UTF-8 encoded, then written as standard padded base64; the signature bytes
    /// are base64 encoded as given.
    /// </summary>
    static string Envelope(string payload, byte[] signature) => "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}";
    static string Code(string envelope, string nonce, long elapsed) => Assert.Throws<GameAccessException>(() => GamePackageManifest.ParseSigned(envelope, "example-game", nonce, elapsed)).Message;

    [Fact]
    public void RefusesAnOversizeEnvelopeBeforeParsing() => Assert.Equal("invalid_manifest", Code(new string(' ', 4194305), Nonce, 10));

    [Fact]
    public void RefusesANonceThatIsNot64LowercaseHex()
    {
        // The envelope is a bare {} here, and the invalid_manifest code rather than the
        // invalid_response given for wrong shapes shows that the nonce and time checks run before
        // the envelope is read.
        Assert.Equal("invalid_manifest", Code("{}", "abc", 10));
        Assert.Equal("invalid_manifest", Code("{}", new string('A', 64), 10));
    }

    [Fact]
    public void RefusesAnElapsedTimeOutsideFifteenSeconds()
    {
        // 15001 is one past fifteen seconds counted in milliseconds, and a negative elapsed time
        // is refused as well.
        Assert.Equal("invalid_manifest", Code("{}", Nonce, 15001));
        Assert.Equal("invalid_manifest", Code("{}", Nonce, -1));
    }

    [Fact]
    public void RefusesAnEnvelopeNotSignedWithTheBuiltInKey()
    {
        // Zero signatures of 256 and 255 bytes both give invalid_signature, so a wrong-length
        // signature is not reported as a shape error.
        Assert.Equal("invalid_signature", Code(Envelope("{\"v\":1}", new byte[256]), Nonce, 10));
        Assert.Equal("invalid_signature", Code(Envelope("{\"v\":1}", new byte[255]), Nonce, 10));
        Assert.Equal("invalid_signature", Code("{\"payload\":\"e30\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}", Nonce, 10)); // unpadded base64
    }

    [Fact]
    public void RefusesAnEnvelopeOfAnotherShape()
    {
        // A missing signature field and a top-level array both give invalid_response, unlike a bad
        // signature.
        Assert.Equal("invalid_response", Code("{\"payload\":\"\"}", Nonce, 10));
        Assert.Equal("invalid_response", Code("[]", Nonce, 10));
    }
}

public class ProtectedContentSessionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named pack
    /// file, and Dispose removes only that file.
    /// </summary>
    readonly string file = Path.Combine(Path.GetTempPath(), "garvarel-032-" + Guid.NewGuid().ToString("N") + ".pack");
    /// <summary>
    /// Every index here uses it as the resource's sha256; its 64 characters match the hex length of
    /// a SHA-256 digest.
    /// </summary>
    static readonly string Sha = new string('0', 64);

    /// <summary>A pack of one 8-byte resource, its index as the session parses it, and the identity naming its hash.</summary>
    ContentIdentity Pack(string index = null)
    {
        // By default the index holds one 8-byte file at offset 0, with an all-zero 12-byte nonce
        // and 16-byte tag.
        index ??= "{\"files\":[{\"path\":\"data/a.bin\",\"size\":8,\"offset\":0,\"nonce\":\"" + Convert.ToBase64String(new byte[12]) + "\",\"tag\":\"" + Convert.ToBase64String(new byte[16]) + "\",\"sha256\":\"" + Sha + "\"}]}";
        byte[] body = Encoding.UTF8.GetBytes(index);
        // Layout: a 4-byte index length from BitConverter in the machine's byte order, then the
        // UTF-8 index, then 8 zero bytes as the resource body.
        using (var s = File.Create(file)) { s.Write(BitConverter.GetBytes((uint)body.Length)); s.Write(body); s.Write(new byte[8]); }
        // The hash is taken from the finished file as lowercase hex, so the identity matches
        // whatever index was written; tests that expect a mismatch replace it afterwards.
        return new ContentIdentity("example-game", "1.0.0", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(), new string('b', 32));
    }
    static string Code(Action a) => Assert.Throws<GameAccessException>(a).Message;

    [Fact]
    public void RefusesReadsWhileAccessIsNotAllowed()
    {
        // The access check always answers false here.
        using var session = ProtectedContentSession.Open(file, Pack(), new byte[32], () => false);
        Assert.Equal("content_not_allowed", Code(() => session.OpenRead("data/a.bin")));
        // A path absent from the index gets the same code as a present one while access is
        // refused.
        Assert.Equal("content_not_allowed", Code(() => session.OpenRead("data/missing.bin")));
    }

    [Fact]
    public void RefusesReadsAfterDisposal()
    {
        // Disposed without a using block, so the same object can still be asked to read
        // afterwards.
        var session = ProtectedContentSession.Open(file, Pack(), new byte[32], () => false);
        session.Dispose();
        Assert.Equal("content_not_allowed", Code(() => session.OpenRead("data/a.bin")));
    }

    [Fact]
    public void AThrowingAccessCheckClosesTheSession()
    {
        // key[0] is set to 1 so that wiping is visible; the assertion relies on the session
        // zeroing this caller-owned array.
        var key = new byte[32]; key[0] = 1;
        var session = ProtectedContentSession.Open(file, Pack(), key, () => throw new InvalidOperationException());
        // Polls for at most 50 × 100 ms = 5 seconds and stops early once the byte is zero.
        for (int i = 0; i < 50 && key[0] != 0; i++) Thread.Sleep(100);
        Assert.Equal(0, key[0]); // the expiry tick disposed it and wiped the key
        Assert.Equal("content_not_allowed", Code(() => session.OpenRead("data/a.bin")));
    }

    [Fact]
    public void RefusesAPackOtherThanTheIdentityNames()
    {
        // The record copy changes only the hash, so the file and index stay valid.
        var identity = Pack() with { PackSha256 = new string('1', 64) };
        Assert.Equal("invalid_content_pack", Code(() => ProtectedContentSession.Open(file, identity, new byte[32], () => false)));
    }

    [Fact]
    public void RefusesAnInvalidIdentityOrIndex()
    {
        // A KeyId shorter than the 32 characters Pack uses is refused as an identity error.
        Assert.Equal("invalid_content_identity", Code(() => ProtectedContentSession.Open(file, Pack() with { KeyId = "short" }, new byte[32], () => false)));
        // This entry has only a path, with no size, offset, nonce, tag or hash.
        Assert.Equal("invalid_content_pack", Code(() => ProtectedContentSession.Open(file, Pack("{\"files\":[{\"path\":\"a\"}]}"), new byte[32], () => false)));
        // An unsafe path in the index surfaces SafeRelativePath's own code.
        Assert.Equal("unsafe_path", Code(() => ProtectedContentSession.Open(file, Pack("{\"files\":[{\"path\":\"../a\",\"size\":8,\"offset\":0,\"nonce\":\"" + Convert.ToBase64String(new byte[12]) + "\",\"tag\":\"" + Convert.ToBase64String(new byte[16]) + "\",\"sha256\":\"" + Sha + "\"}]}"), new byte[32], () => false)));
        // Size 9 at offset 0 needs one byte more than the 8-byte body written after the index.
        Assert.Equal("invalid_content_pack", Code(() => ProtectedContentSession.Open(file, Pack("{\"files\":[{\"path\":\"a\",\"size\":9,\"offset\":0,\"nonce\":\"" + Convert.ToBase64String(new byte[12]) + "\",\"tag\":\"" + Convert.ToBase64String(new byte[16]) + "\",\"sha256\":\"" + Sha + "\"}]}"), new byte[32], () => false))); // past the end
    }

    /// <summary>
    /// Errors while deleting are swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { File.Delete(file); } catch { } }
}
