/*
 * Presents a named-pipe handle as a forward-only Stream using blocking kernel32 calls with no
 * overlapped structure. WaitForConnection must succeed before IsConnected can report true, and
 * Read clears the connected state when the peer is gone. Reads and writes both pass through
 * staging arrays of at most 4096 bytes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules
{
    internal sealed class NativePipeStream: Stream
    {
        internal readonly SafeFileHandle SafeFileHandle;

        /// <summary>
        /// Set by WaitForConnection and cleared by Read on disconnect or by Dispose.
        /// </summary>
        bool connected;

        [DllImport("kernel32", SetLastError = true)]
        static extern bool ConnectNamedPipe(SafeFileHandle pipe, IntPtr overlapped);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool ReadFile(SafeFileHandle file, [Out] byte[] data, int count, out int got, IntPtr overlapped);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool WriteFile(SafeFileHandle file, byte[] data, int count, out int done, IntPtr overlapped);

        internal NativePipeStream(SafeFileHandle handle)
        {
            SafeFileHandle = handle;
        }

        internal bool IsConnected
        {
            get { return connected && !SafeFileHandle.IsClosed; }
        }

        internal void WaitForConnection()
        {
            // A false return with error 535 is still treated as connected; any other error is
            // thrown as a Win32Exception.
            if(!ConnectNamedPipe(SafeFileHandle,IntPtr.Zero))
            {
                int e = Marshal.GetLastWin32Error();
                if(e != 535) throw new Win32Exception(e);
            }
            connected = true;
        }

        /// <summary>
        /// Reports only whether the handle is open, not whether a client is connected.
        /// </summary>
        public override bool CanRead { get { return !SafeFileHandle.IsClosed; } }
        public override bool CanWrite { get { return !SafeFileHandle.IsClosed; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        static void Bounds(byte[] buffer,int offset,int count)
        {
            if(buffer == null)
                throw new ArgumentNullException("buffer");
            // Written as offset > Length - count so that offset + count cannot overflow; buffer
            // length 10, offset 8 and count 3 give 8 > 7 and throw.
            if(offset < 0 || count < 0 || offset > buffer.Length-count)
                throw new ArgumentOutOfRangeException();
        }

        public override int Read(byte[] buffer,int offset,int count)
        {
            Bounds(buffer,offset,count);
            if(count == 0)
                return 0;
            // Reads at most 4096 bytes per call, so a request for 10000 returns no more than 4096
            // and callers must loop for more.
            byte[] staging = new byte[Math.Min(count,4096)];
            int got;
            if(!ReadFile(SafeFileHandle,staging,staging.Length,out got,IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                // A broken or closing pipe after the peer
                // disconnects is treated as a clean EOF.
                if(error == 109 || error == 232)
                {
                    connected = false;
                    return 0;
                }
                throw new Win32Exception(error);
            }
            // Only the got bytes that arrived are copied into the caller's buffer, and got may be
            // zero on success.
            Buffer.BlockCopy(staging,0,buffer,offset,got);
            return got;
        }

        protected override void Dispose(bool disposing)
        {
            connected = false;
            // The handle is disposed only on explicit disposal, not from a finalizer.
            if(disposing) SafeFileHandle.Dispose();
            base.Dispose(disposing);
        }

        public override void Write(byte[] buffer,int offset,int count)
        {
            Bounds(buffer,offset,count);
            while(count > 0)
            {
                // Each chunk is copied into a fresh array because WriteFile always reads from the
                // array's start.
                int chunk = Math.Min(count,4096);
                byte[] staging = new byte[chunk];
                Buffer.BlockCopy(buffer,offset,staging,0,chunk);
                int done;
                if(!WriteFile(SafeFileHandle,staging,chunk,out done,IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // A zero count would loop forever and a count above the chunk would move offset
                // past the data, so both throw.
                if(done <= 0 || done > chunk)
                    throw new IOException("Invalid pipe write count");
                offset += done;
                count -= done;
            }
        }

        /// <summary>
        /// Nothing is buffered, because each Write has already passed its bytes to WriteFile.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset,SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
