/*
 * Serves decrypted resources from one encrypted pack file under a shared memory budget and a
 * caller-supplied permission check. OpenReadAsync validates the path, takes a request slot and
 * waits until twice the resource size fits the budget; Decrypt then reads the ciphertext at the
 * row's offset, authenticates it with AES-GCM and hands the plaintext to an in-memory OwnedStream.
 * That stream keeps the slot and reservation until disposed and rechecks permission on every read.
 * One lock guards the file position, rows, counters and live streams, and Dispose wipes the key
 * and open buffers.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrenix.GameAccess;

namespace Lanrenix.GameAccess;
public sealed partial class ProtectedContentSession : IDisposable {
    /// <summary>
    /// Budget caps bytes reserved by pending and open resources together, each reserving twice its
    /// size.
    /// </summary>
    private const long Budget = 128L << 20; private const int MaximumFile = 64 << 20; private const int MaximumIndex = 4 << 20;
    private readonly object sync = new(); private readonly FileStream source; private readonly byte[] key; private readonly Func<bool> isAllowed;
    private readonly Dictionary<string, Row> rows = new(); private readonly HashSet<OwnedStream> streams = []; private readonly long contentStart, fileLength;
    /// <summary>
    /// reserved and requests change only under sync; requests counts pending opens plus open
    /// streams and is capped at 32.
    /// </summary>
    private readonly Timer expiry; private long reserved; private int requests; private bool disposed;
    public ContentIdentity Identity { get; }
    internal static ProtectedContentSession Open(string path, ContentIdentity identity, byte[] key, Func<bool> isAllowed) => new(path, identity, key, isAllowed);
    private static void Invalid() => throw new GameAccessException("invalid_content_pack");
    private static long UnsignedInteger(JsonElement root, string name) {
        JsonElement value = root.GetProperty(name);
        // The pattern rejects signs, fractions, exponents and leading zeros, so 007 and 1e3 fail,
        // and TryGetInt64 rejects values beyond long range; Invalid always throws, so the return
        // is never reached.
        if (value.ValueKind != JsonValueKind.Number || !System.Text.RegularExpressions.Regex.IsMatch(value.GetRawText(), @"\A(?:0|[1-9][0-9]*)\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) || !value.TryGetInt64(out long integer)) { Invalid(); return 0; }
        return integer;
    }
    internal static string SafePath(string value) {
        GamePackageManifest.SafeRelativePath(value);
        // Requiring NFC and no control characters gives each path one accepted spelling; the
        // strict encoder below throws on unpaired surrogates.
        if (!value.IsNormalized(NormalizationForm.FormC) || value.Any(char.IsControl)) Invalid();
        new UTF8Encoding(false, true).GetBytes(value);
        return value;
    }
    internal static byte[] CanonicalBase64(string value, int length) {
        // Padded Base64 of n bytes has ((n+2)/3)*4 characters, e.g. 12 bytes give 16; the
        // round-trip comparison below also rejects text with nonzero unused bits.
        if (value.Length != ((length + 2) / 3) * 4) Invalid();
        byte[] bytes; try { bytes = Convert.FromBase64String(value); } catch (FormatException) { Invalid(); throw; }
        if (bytes.Length != length || Convert.ToBase64String(bytes) != value) Invalid();
        return bytes;
    }
    /// <summary>
    /// Called before and after work, so revoked permission or disposal stops both opens and reads.
    /// </summary>
    private void Allowed() { if (disposed || !isAllowed()) throw new GameAccessException("content_not_allowed"); }
    public Stream OpenRead(string path) => OpenReadAsync(path).AsTask().GetAwaiter().GetResult();
    public async ValueTask<Stream> OpenReadAsync(string path, CancellationToken cancellation = default) {
        Row row; long bytes;
        // The slot is taken before waiting for memory. Example: a 10 MiB resource reserves 20 MiB,
        // so six fit in 128 MiB and a seventh waits.
        lock (sync) { Allowed(); SafePath(path); if (!rows.TryGetValue(path, out row!)) throw new FileNotFoundException("Content resource not found."); if (requests >= 32) throw new GameAccessException("content_busy"); requests++; bytes = row.Size * 2L; }
        bool acquired = false;
        try {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                // Polls every 20 ms, rechecking permission on each pass.
                lock (sync) { Allowed(); if (reserved + bytes <= Budget) { reserved += bytes; acquired = true; break; } }
                await Task.Delay(20, cancellation).ConfigureAwait(false);
            }
            return await Task.Run(() => Decrypt(row, bytes), cancellation).ConfigureAwait(false);
        } catch {
            // On cancellation or failure the slot and any reservation are returned; on success
            // they pass to the OwnedStream.
            lock (sync) { requests--; if (acquired) reserved -= bytes; }
            throw;
        }
    }
    private Stream Decrypt(Row row, long bytes) {
        byte[]? encrypted = null, plain = null;
        lock (sync) {
            try {
                // A length differing from the recorded one means the pack changed under the row
                // offsets.
                Allowed(); if (source.Length != fileLength) Invalid();
                encrypted = new byte[row.Size]; plain = new byte[row.Size];
                // Setting and reading the shared file position under sync keeps concurrent
                // decrypts from interleaving.
                source.Position = contentStart + row.Offset; source.ReadExactly(encrypted);
                // The associated data binds identity and this row's path, size and hash into the
                // tag, so ciphertext moved to another row or pack fails authentication.
                byte[] aad = Encoding.UTF8.GetBytes($"Lanrenix.Content.v1\n{Identity.GameId}\n{Identity.Version}\n{Identity.KeyId}\n{row.Path}\n{row.Size.ToString(CultureInfo.InvariantCulture)}\n{row.Sha256}\n");
                using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(row.Nonce, encrypted, row.Tag, plain, aad);
                if (Convert.ToHexString(SHA256.HashData(plain)).ToLowerInvariant() != row.Sha256) Invalid();
                // Clearing plain hands the buffer to the stream, so the finally block wipes only
                // the ciphertext, or both on failure.
                Allowed(); var result = new OwnedStream(this, plain, bytes); streams.Add(result); plain = null; return result;
            } finally { if (encrypted != null) CryptographicOperations.ZeroMemory(encrypted); if (plain != null) CryptographicOperations.ZeroMemory(plain); }
        }
    }
    public void Dispose() {
        // Streams are copied first because each removes itself from the set; the lock is
        // reentrant, so their nested locking does not block.
        lock (sync) { if (disposed) return; disposed = true; expiry.Dispose(); foreach (var stream in streams.ToArray()) stream.Dispose(); CryptographicOperations.ZeroMemory(key); source.Dispose(); }
    }
    private void ExpiryTick(object? state) {
        // Any failed check, including after disposal, disposes the session; repeated disposal
        // returns early.
        try { lock (sync) { Allowed(); } } catch { Dispose(); }
    }
    private sealed record Row(string Path, int Size, long Offset, byte[] Nonce, byte[] Tag, string Sha256);
    private sealed class OwnedStream(ProtectedContentSession owner, byte[] buffer, long reservation) : Stream {
        private ProtectedContentSession? owner = owner; private byte[]? buffer = buffer; private long reservation = reservation;
        private long position; private bool closed;
        public override bool CanRead => !closed;
        public override bool CanSeek => !closed;
        public override bool CanWrite => false;
        public override long Length => buffer!.Length;
        public override long Position { get => position; set => Seek(value, SeekOrigin.Begin); }
        public override int Read(byte[] target, int offset, int count) => Read(target.AsSpan(offset, count));
        public override int Read(Span<byte> target) {
            lock (owner!.sync) {
                if (closed) throw new ObjectDisposedException(nameof(OwnedStream)); owner.Allowed();
                int count = (int)Math.Min(target.Length, buffer!.Length - position);
                ((ReadOnlySpan<byte>)buffer.AsSpan((int)position, count)).CopyTo(target);
                // If permission was lost during the copy, the copied bytes are cleared before
                // throwing.
                try { owner.Allowed(); } catch { target[..count].Clear(); throw; }
                position += count; return count;
            }
        }
        public override ValueTask<int> ReadAsync(Memory<byte> target, CancellationToken cancellation = default) { cancellation.ThrowIfCancellationRequested(); return ValueTask.FromResult(Read(target.Span)); }
        public override long Seek(long offset, SeekOrigin origin) {
            lock (owner!.sync) {
                if (closed) throw new ObjectDisposedException(nameof(OwnedStream));
                long anchor = origin switch { SeekOrigin.Begin => 0, SeekOrigin.Current => position, SeekOrigin.End => buffer!.Length, _ => throw new ArgumentException(nameof(origin)) };
                // checked throws OverflowException on overflow; seeking exactly to Length is
                // allowed.
                long destination = checked(anchor + offset); if (destination < 0 || destination > buffer!.Length) throw new IOException("Invalid content range.");
                return position = destination;
            }
        }
        protected override void Dispose(bool disposing) {
            lock (owner!.sync) {
                // closed ensures the plaintext is wiped and the reservation and slot are returned
                // once.
                if (closed) return; closed = true; CryptographicOperations.ZeroMemory(buffer!); owner.streams.Remove(this); owner.reserved -= reservation; owner.requests--;
            }
            base.Dispose(disposing);
        }
        public override void Flush(){} public override void SetLength(long value)=>throw new NotSupportedException(); public override void Write(byte[] value,int offset,int count)=>throw new NotSupportedException();
    }
}
