/*
 * Exposes an already-open named-pipe handle as a blocking, non-seekable Stream whose reads and
 * writes go straight to kernel32 without overlapped I/O. The caller wraps a handle, calls
 * WaitForConnection to block until a client attaches, then uses Read and Write. IsConnected turns
 * false once a read sees the peer end or the stream is disposed. Each native call moves at most
 * 4096 bytes through a temporary array.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace GarvaRel.Modules
{
    /// <summary>A constrained duplex native-pipe stream.</summary>
    internal sealed class NativePipeStream : Stream
    {
        /// <summary>
        /// The stream owns this handle and disposes it in Dispose(true).
        /// </summary>
        internal readonly Microsoft.Win32.SafeHandles.SafeFileHandle SafeFileHandle;
        private bool connected;
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool ConnectNamedPipe(Microsoft.Win32.SafeHandles.SafeFileHandle pipe, IntPtr overlapped);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle file, [Out] byte[] data, int count, out int got, IntPtr overlapped);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle file, byte[] data, int count, out int done, IntPtr overlapped);
        internal NativePipeStream(Microsoft.Win32.SafeHandles.SafeFileHandle handle) { SafeFileHandle = handle; }
        /// <summary>
        /// True only after WaitForConnection succeeded, with no later disconnect or close.
        /// </summary>
        internal bool IsConnected { get { return connected && !SafeFileHandle.IsClosed; } }
        internal void WaitForConnection()
        {
            if (!ConnectNamedPipe(SafeFileHandle, IntPtr.Zero))
            {
                int code = Marshal.GetLastWin32Error();
                // A failure with code 535 is not thrown, so the pipe is still marked connected.
                if (code != 535) throw new Win32Exception(code);
            }
            connected = true;
        }
        /// <summary>
        /// These reflect only whether the handle is closed, not whether a client is attached.
        /// </summary>
        public override bool CanRead { get { return !SafeFileHandle.IsClosed; } }
        public override bool CanWrite { get { return !SafeFileHandle.IsClosed; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        private static void Bounds(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            // Written as offset > Length - count so that offset + count cannot overflow. For
            // example, length 10, offset 8 and count 3 gives 8 > 7, which is rejected.
            if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            Bounds(buffer, offset, count);
            if (count == 0) return 0;
            // A single Read returns at most 4096 bytes even when more are requested, so callers
            // must loop.
            byte[] data = new byte[Math.Min(count, 4096)];
            int got;
            if (!ReadFile(SafeFileHandle, data, data.Length, out got, IntPtr.Zero))
            {
                int code = Marshal.GetLastWin32Error();
                // Codes 109 and 232 are reported as end of stream: the stream marks itself
                // disconnected and returns 0 instead of throwing.
                if (code == 109 || code == 232) { connected = false; return 0; }
                throw new Win32Exception(code);
            }
            Buffer.BlockCopy(data, 0, buffer, offset, got);
            return got;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Bounds(buffer, offset, count);
            // Sends in chunks of up to 4096 bytes and advances by the bytes actually written. A
            // 10000-byte write goes out as 4096, 4096 and 1808 when each chunk completes fully.
            while (count > 0)
            {
                int n = Math.Min(count, 4096); byte[] data = new byte[n];
                Buffer.BlockCopy(buffer, offset, data, 0, n);
                int done;
                if (!WriteFile(SafeFileHandle, data, n, out done, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // A zero count would loop forever, and a count above n would advance past the
                // chunk, so both abort.
                if (done <= 0 || done > n) throw new IOException("Invalid pipe write count");
                offset += done; count -= done;
            }
        }
        /// <summary>
        /// Nothing is buffered here, so there is nothing to flush.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        /// <summary>
        /// The handle is released only on explicit disposal, not from a finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing) { connected = false; if (disposing) SafeFileHandle.Dispose(); base.Dispose(disposing); }
    }

}
