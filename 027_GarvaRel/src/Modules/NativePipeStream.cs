/*
 * Exposes a named pipe server handle as a blocking Stream over direct kernel32 calls made without
 * overlapped I/O. WaitForConnection must succeed before IsConnected reports true. Read and Write
 * then move data in chunks of at most 4096 bytes, and a broken connection surfaces as a zero-byte
 * Read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules
{
    internal sealed class NativePipeStream:Stream{
        [DllImport("kernel32",SetLastError=true)]static extern bool ConnectNamedPipe(SafeFileHandle pipe,IntPtr overlapped);
        [DllImport("kernel32",SetLastError=true)]static extern bool ReadFile(SafeFileHandle file,[Out]byte[] data,int count,out int got,IntPtr overlapped);
        [DllImport("kernel32",SetLastError=true)]static extern bool WriteFile(SafeFileHandle file,byte[] data,int count,out int done,IntPtr overlapped);
        /// <summary>
        /// connected is set only by WaitForConnection and cleared by a disconnect seen in Read or
        /// by Dispose.
        /// </summary>
        internal readonly SafeFileHandle SafeFileHandle; bool connected;
        internal NativePipeStream(SafeFileHandle handle){SafeFileHandle=handle;}
        internal bool IsConnected{get{return connected&&!SafeFileHandle.IsClosed;}}
        // A client that connected before the wait (error 535) counts as connected.
        internal void WaitForConnection(){
            if(!ConnectNamedPipe(SafeFileHandle,IntPtr.Zero)){
                int error=Marshal.GetLastWin32Error();
                if(error!=535)throw new Win32Exception(error);
            }
            connected=true;
        }
        public override bool CanRead{get{return !SafeFileHandle.IsClosed;}}
        public override bool CanWrite{get{return !SafeFileHandle.IsClosed;}}
        public override bool CanSeek{get{return false;}}
        public override long Length{get{throw new NotSupportedException();}}
        public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
        static void Bounds(byte[] buffer,int offset,int count){
            if(buffer==null)throw new ArgumentNullException("buffer");
            // Comparing offset with buffer.Length minus count avoids the int overflow that offset
            // plus count could hit.
            if(offset<0||count<0||offset>buffer.Length-count)throw new ArgumentOutOfRangeException();
        }
        public override int Read(byte[] buffer,int offset,int count){
            Bounds(buffer,offset,count);
            if(count==0)return 0;
            // There is one ReadFile call per Read, so a request for 10000 bytes returns at most
            // 4096 and callers must loop.
            byte[] tmp=new byte[Math.Min(count,4096)];int got;
            if(!ReadFile(SafeFileHandle,tmp,tmp.Length,out got,IntPtr.Zero)){
                int error=Marshal.GetLastWin32Error();
                // Errors 109 and 232 are treated as the peer having gone: the stream reports zero
                // bytes, the Stream end-of-data signal, instead of throwing.
                if(error==109||error==232){connected=false;return 0;}
                throw new Win32Exception(error);
            }
            Buffer.BlockCopy(tmp,0,buffer,offset,got);return got;
        }
        public override void Write(byte[] buffer,int offset,int count){
            Bounds(buffer,offset,count);
            // Writes loop until count reaches zero, advancing by what WriteFile reports, so 10000
            // bytes written in full go out as 4096, 4096 and 1808.
            while(count>0){
                int requested=Math.Min(count,4096);
                byte[] tmp=new byte[requested];
                Buffer.BlockCopy(buffer,offset,tmp,0,requested);
                int done;
                if(!WriteFile(SafeFileHandle,tmp,requested,out done,IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // A zero count would stall the loop and an oversized one would skip data, so both
                // are rejected as an IOException.
                if(done<=0||done>requested)throw new IOException("Invalid pipe write count");
                offset+=done;count-=done;
            }
        }
        public override void Flush(){}
        public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}
        public override void SetLength(long value){throw new NotSupportedException();}
        /// <summary>
        /// The handle is released only when disposing is true; otherwise only the flag is cleared.
        /// </summary>
        protected override void Dispose(bool disposing){connected=false;if(disposing)SafeFileHandle.Dispose();base.Dispose(disposing);}
    }
}
