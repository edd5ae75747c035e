/*
 * Wraps an already-open named-pipe handle as a blocking, non-seekable Stream that calls kernel32
 * directly with no overlapped structure. The caller passes in the handle and calls
 * WaitForConnection to block until a client attaches, then uses Read and Write. Each native call
 * goes through a temporary buffer of at most 4096 bytes. The connected flag is set on connection
 * and cleared when a read reports one of two pipe errors or on disposal; IsConnected combines it
 * with the handle state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules {
internal sealed class NativePipeStream : Stream {
  internal readonly SafeFileHandle SafeFileHandle;
  private bool connected;
  [DllImport("kernel32",SetLastError=true)]
  private static extern bool ConnectNamedPipe(SafeFileHandle pipe,IntPtr overlapped);
  [DllImport("kernel32",SetLastError=true)]
  private static extern bool ReadFile(SafeFileHandle file,[Out]byte[] data,int count,out int got,IntPtr overlapped);
  [DllImport("kernel32",SetLastError=true)]
  private static extern bool WriteFile(SafeFileHandle file,byte[] data,int count,out int done,IntPtr overlapped);
  internal NativePipeStream(SafeFileHandle handle){SafeFileHandle=handle;}
  internal bool IsConnected=>connected&&!SafeFileHandle.IsClosed;
  internal void WaitForConnection(){
    // A failed connect that reports error 535 still counts as connected; any other code becomes a
    // Win32Exception.
    if(!ConnectNamedPipe(SafeFileHandle,IntPtr.Zero)){int error=Marshal.GetLastWin32Error();
      if(error!=535)throw new Win32Exception(error);}
    connected=true;
  }
  public override bool CanRead=>!SafeFileHandle.IsClosed;
  public override bool CanWrite=>!SafeFileHandle.IsClosed;
  public override bool CanSeek=>false;public override long Length=>throw new NotSupportedException();
  public override long Position{get=>throw new NotSupportedException();set=>throw new NotSupportedException();}
  private static void Bounds(byte[] buffer,int offset,int count){
    if(buffer==null)throw new ArgumentNullException("buffer");
    // Comparing offset with Length-count avoids the overflow that offset+count could hit; offset
    // 10 and count 5 on a 12-byte buffer fail because 10>7.
    if(offset<0||count<0||offset>buffer.Length-count)throw new ArgumentOutOfRangeException();
  }
  public override int Read(byte[] buffer,int offset,int count){
    Bounds(buffer,offset,count);
    if(count==0)return 0;
    // There is a single native read of at most 4096 bytes, so asking for 10000 bytes returns 4096
    // or fewer.
    var temp=new byte[Math.Min(count,4096)];int got;
    if(!ReadFile(SafeFileHandle,temp,temp.Length,out got,IntPtr.Zero)){
      // Errors 109 and 232 end the stream rather than throw: connected is cleared and 0 is
      // returned, the usual Stream end-of-data result.
      int error=Marshal.GetLastWin32Error();if(error==109||error==232){connected=false;return 0;}
      throw new Win32Exception(error);}
    Buffer.BlockCopy(temp,0,buffer,offset,got);return got;
  }
  public override void Write(byte[] buffer,int offset,int count){
    Bounds(buffer,offset,count);
    // Loops until every byte is written, advancing by the count the call reports; a zero or
    // too-large count throws instead of spinning or skipping data.
    while(count>0){
      int next=Math.Min(count,4096);var temp=new byte[next];Buffer.BlockCopy(buffer,offset,temp,0,next);int done;
      if(!WriteFile(SafeFileHandle,temp,next,out done,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
      if(done<=0||done>next)throw new IOException("Invalid pipe write count");
      offset+=done;count-=done;
    }
  }
  public override void Flush(){}
  public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}
  public override void SetLength(long value){throw new NotSupportedException();}
  protected override void Dispose(bool disposing){connected=false;if(disposing)SafeFileHandle.Dispose();base.Dispose(disposing);}
}
}
