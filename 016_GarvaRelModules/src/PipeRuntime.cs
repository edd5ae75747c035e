/*
 * Provides a blocking byte stream over a Win32 named-pipe handle and a strict JSON codec for one
 * flat request object and one reply object. NativePipeStream must have WaitForConnection called
 * before use. After that, it moves data in chunks of at most 4096 bytes through kernel32 ReadFile
 * and WriteFile, with no overlapped I/O. WireCodec.Read turns a string of at most 4096 characters
 * into a Request and refuses unknown, duplicate, wrongly typed or trailing tokens. WireCodec.Write
 * emits a Reply's fields in a fixed order. The two classes share no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
namespace GarvaRel.Modules {
 // Raw byte pipe over a native named-pipe handle.
 internal sealed class NativePipeStream:Stream {
 /// <summary>
 /// The stream owns the handle, since Dispose(true) disposes it. connected is set only by
 /// WaitForConnection and is cleared by a read that hits a broken or closed pipe, or by Dispose.
 /// </summary>
 internal readonly SafeFileHandle SafeFileHandle; bool connected;
 [DllImport("kernel32",SetLastError=true)] static extern bool ConnectNamedPipe(SafeFileHandle pipe,IntPtr overlapped);
 [DllImport("kernel32",SetLastError=true)] static extern bool ReadFile(SafeFileHandle file,[Out] byte[] data,int count,out int got,IntPtr overlapped);
 [DllImport("kernel32",SetLastError=true)] static extern bool WriteFile(SafeFileHandle file,byte[] data,int count,out int done,IntPtr overlapped);
 internal NativePipeStream(SafeFileHandle handle){SafeFileHandle=handle;}
 internal bool IsConnected{get{return connected && !SafeFileHandle.IsClosed;}}
 internal void WaitForConnection(){
 // No overlapped structure is passed, so ConnectNamedPipe blocks until a client arrives.
 // SetLastError lets the failure code be read right after the call.
 if(!ConnectNamedPipe(SafeFileHandle,IntPtr.Zero)){int e=Marshal.GetLastWin32Error();
  // A client that connected before the wait began is valid.
 if(e!=535)throw new Win32Exception(e);}
 connected=true;}
 public override bool CanRead{get{return!SafeFileHandle.IsClosed;}} public override bool CanWrite{get{return!SafeFileHandle.IsClosed;}}
 public override bool CanSeek{get{return false;}} public override long Length{get{throw new NotSupportedException();}}
 public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
 static void Bounds(byte[] buffer,int offset,int count){
 if(buffer==null)throw new ArgumentNullException("buffer");
 // The check is written as offset > Length - count so that offset + count cannot overflow. For a
 // 10-byte buffer, offset 8 with count 3 fails because 8 > 7.
 if(offset<0||count<0||offset>buffer.Length-count)throw new ArgumentOutOfRangeException();}
 public override int Read(byte[] buffer,int offset,int count){
 Bounds(buffer,offset,count);
 // A zero count returns before any native call, so it never blocks.
 if(count==0)return 0;
 // Ask for bounded partial reads, then copy.
 byte[] one=new byte[Math.Min(count,4096)];
 int got;
 if(!ReadFile(SafeFileHandle,one,one.Length,out got,IntPtr.Zero)){
 int e=Marshal.GetLastWin32Error();
// Broken/closed EOF ends this connection; unknown errors stay visible.
 if(e==109||e==232){connected=false;return 0;}
 throw new Win32Exception(e);}
 // got is at most one.Length, which is at most count, so the copy stays inside the range Bounds
 // checked. One call returns at most 4096 bytes even when count is 10000, so callers must loop.
 Buffer.BlockCopy(one,0,buffer,offset,got);
 return got;}
 public override void Write(byte[] buffer,int offset,int count){
 Bounds(buffer,offset,count);
 // Each pass copies up to 4096 bytes into a fresh block and advances by the count the OS reports.
 // A 10000-byte write goes out as 4096, 4096 and 1808 bytes when each write completes in full.
 while(count>0){
  int n=Math.Min(count,4096);byte[] block=new byte[n];
  Buffer.BlockCopy(buffer,offset,block,0,n);
  int done;
  if(!WriteFile(SafeFileHandle,block,n,out done,IntPtr.Zero))
   throw new Win32Exception(Marshal.GetLastWin32Error());
 // Do not spin on a 0-byte or overflow result.
 if(done<=0||done>n)throw new IOException("Invalid pipe write count");
 offset+=done;count-=done;}}
 /// <summary>
 /// Nothing is buffered in managed code, so there is nothing to flush.
 /// </summary>
 public override void Flush(){}
 public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}
 public override void SetLength(long value){throw new NotSupportedException();}
 /// <summary>
 /// connected is cleared on both paths, but the handle is disposed only when disposing is true.
 /// </summary>
 protected override void Dispose(bool disposing){connected=false;if(disposing)SafeFileHandle.Dispose();base.Dispose(disposing);}}

 // Small strict codec: bounded input, no duplicate or unknown members.
 internal static class WireCodec {
 internal static Request Read(string input){
 if(input==null||input.Length>4096)throw new IOException("Invalid request length");
// DateParseHandling.None keeps date-like strings as plain strings. MaxDepth 2 makes the reader
// reject deeper nesting.
JsonTextReader reader=new JsonTextReader(new StringReader(input)){DateParseHandling=DateParseHandling.None,FloatParseHandling=FloatParseHandling.Double,MaxDepth=2};
 using(reader){
 if(!reader.Read()||reader.TokenType!=JsonToken.StartObject)throw new IOException("Request object required");
 // Names are compared ordinally, so a second "Id" is a duplicate while "id" falls to the
 // unknown-member case.
 Request r=new Request();HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
 while(reader.Read()){
  if(reader.TokenType==JsonToken.EndObject){
   // A second root value is refused.
   if(reader.Read())throw new IOException("Extra root token");
   return r;}
  if(reader.TokenType!=JsonToken.PropertyName)throw new IOException("Request property required");
  // The second Read moves onto the value, so a name with no value token is refused along with
  // duplicates.
  string name=(string)reader.Value;if(!seen.Add(name)||!reader.Read())throw new IOException("Duplicate/missing property");
  switch(name){
   case "Type":r.Type=Text(reader);break;case "Id":r.Id=Text(reader);break;case "Game":r.Game=Text(reader);break;case "Operation":r.Operation=Text(reader);break;
// Only an integer token is accepted, so 1.0 is refused. A value outside the Int32 range makes
// Convert.ToInt32 throw.
case "Protocol":if(reader.TokenType!=JsonToken.Integer)throw new IOException("Integer protocol required");r.Protocol=Convert.ToInt32(reader.Value,CultureInfo.InvariantCulture);break;
case "Enabled":if(reader.TokenType!=JsonToken.Boolean)throw new IOException("Boolean Enabled required");r.Enabled=(bool)reader.Value;break;
// Integer and float tokens both become double. The Finite check keeps NaN and infinities out.
case "Amount":if(reader.TokenType!=JsonToken.Integer&&reader.TokenType!=JsonToken.Float)throw new IOException("Numeric Amount required");r.Amount=Convert.ToDouble(reader.Value,CultureInfo.InvariantCulture);Finite(r.Amount);break;
   default:throw new IOException("Unexpected request property");}}
 // Reached when the input ends inside the object, such as an object with no closing brace.
 throw new IOException("Unclosed request object");}}
 static string Text(JsonTextReader r){if(r.TokenType!=JsonToken.String)throw new IOException("String property required");return (string)r.Value;}
 static void Finite(double value){if(double.IsNaN(value)||double.IsInfinity(value))throw new IOException("Nonfinite wire number");}
 /// <summary>
 /// A null array is written as an empty JSON array, not as null.
 /// </summary>
 static void Strings(JsonTextWriter w,string key,string[] values){w.WritePropertyName(key);w.WriteStartArray();foreach(var v in values??new string[0])w.WriteValue(v);w.WriteEndArray();}
 /// <summary>
 /// Every field is written whether or not it was set. Each Values number and Result are checked
 /// finite first, so no NaN or Infinity literal reaches the output.
 /// </summary>
 internal static string Write(Reply q){if(q==null)throw new IOException("Missing reply");
 StringWriter text=new StringWriter(CultureInfo.InvariantCulture);
 JsonTextWriter w=new JsonTextWriter(text){Formatting=Formatting.None,Culture=CultureInfo.InvariantCulture,CloseOutput=false};
 using(w){
  w.WriteStartObject();
  w.WritePropertyName("Ok");w.WriteValue(q.Ok);
  w.WritePropertyName("Error");w.WriteValue(q.Error);
  w.WritePropertyName("ErrorCode");w.WriteValue(q.ErrorCode);
  w.WritePropertyName("Game");w.WriteValue(q.Game);
  w.WritePropertyName("Mode");w.WriteValue(q.Mode);
  w.WritePropertyName("Version");w.WriteValue(q.Version);
  w.WritePropertyName("Protocol");w.WriteValue(q.Protocol);
  w.WritePropertyName("OfflinePolicyVersion");w.WriteValue(q.OfflinePolicyVersion);
  Strings(w,"Capabilities",q.Capabilities);Strings(w,"Active",q.Active);
  w.WritePropertyName("Values");
  w.WriteStartObject();
  // Deterministic explicit-field serialization. No object graph.
  foreach(var kv in q.Values){Finite(kv.Value);w.WritePropertyName(kv.Key);w.WriteValue(kv.Value);}
  w.WriteEndObject();
  Finite(q.Result);w.WritePropertyName("Result");w.WriteValue(q.Result);
  w.WriteEndObject();
  // Flush moves pending text into the StringWriter before it is read. CloseOutput false leaves the
  // StringWriter usable after the writer is disposed.
  w.Flush();}
 return text.ToString();}}
}
