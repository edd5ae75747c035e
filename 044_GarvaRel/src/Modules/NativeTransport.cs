/*
 * Wraps a Windows named-pipe handle as a blocking, non-seekable Stream built on direct kernel32
 * calls, and converts between JSON text and Request and Reply objects. A caller supplies an
 * existing pipe handle, calls WaitForConnection, then reads and writes through the stream;
 * IsConnected is true only after that call succeeds and until a read sees the pipe break or the
 * stream is disposed. WireCodec.Read accepts one flat JSON object of at most 4096 characters with
 * a fixed set of typed keys. WireCodec.Write emits every Reply field in a fixed order.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

namespace GarvaRel.Modules
{
    internal sealed class NativePipeStream : Stream
    {
        /// <summary>
        /// The stream owns this handle: Dispose with disposing true disposes it, and CanRead and
        /// CanWrite turn false once it is closed.
        /// </summary>
        internal readonly SafeFileHandle SafeFileHandle;
        /// <summary>
        /// Set by WaitForConnection, and cleared when a read sees the pipe broken or when the
        /// stream is disposed.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Every native call here passes IntPtr.Zero as the overlapped pointer, so each one blocks
        /// until it completes.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool ConnectNamedPipe(
            SafeFileHandle pipe, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool ReadFile(
            SafeFileHandle file, [Out] byte[] data, int count,
            out int got, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool WriteFile(
            SafeFileHandle file, byte[] data, int count,
            out int done, IntPtr overlapped);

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
            // A client can win the race between CreateNamedPipe and Connect.
            if (!ConnectNamedPipe(SafeFileHandle, IntPtr.Zero))
            {
                // The error must be fetched straight after the native call, before any other call
                // can overwrite the thread's last-error value.
                int error = Marshal.GetLastWin32Error();
                if (error != 535) // ERROR_PIPE_CONNECTED
                    throw new Win32Exception(error);
            }
            connected = true;
        }

        public override bool CanRead
        {
            get { return !SafeFileHandle.IsClosed; }
        }
        public override bool CanWrite
        {
            get { return !SafeFileHandle.IsClosed; }
        }
        public override bool CanSeek
        {
            get { return false; }
        }
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Writing the test as offset &gt; Length - count keeps offset + count from overflowing;
        /// with Length 10, offset 8 and count 4, 8 &gt; 6 throws.
        /// </summary>
        private static void Bounds(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || offset > buffer.Length - count)
                throw new ArgumentOutOfRangeException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Bounds(buffer, offset, count);
            // A zero-length request returns at once without calling ReadFile.
            if (count == 0) return 0;
            // Each call reads at most 4096 bytes into a temporary array and then copies them to
            // the caller's offset, because ReadFile always fills its array from the start; a
            // request for 10000 bytes returns at most 4096.
            int length = Math.Min(count, 4096);
            byte[] chunk = new byte[length];
            int got;
            if (!ReadFile(SafeFileHandle, chunk, length, out got,
                          IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                // Both errors end the stream: Read returns 0 and IsConnected turns false, instead
                // of throwing.
                if (error == 109 || // ERROR_BROKEN_PIPE
                    error == 232)   // ERROR_NO_DATA
                {
                    connected = false; return 0;
                }
                throw new Win32Exception(error);
            }
            // got can be smaller than count, so callers must loop until they have all the bytes
            // they need.
            Buffer.BlockCopy(chunk, 0, buffer, offset, got); return got;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Bounds(buffer, offset, count);
            // Data goes out in chunks of up to 4096 bytes; 10000 bytes take three calls of 4096,
            // 4096 and 1808 when each one completes in full.
            while (count > 0)
            {
                int length = Math.Min(count, 4096);
                byte[] chunk = new byte[length];
                Buffer.BlockCopy(buffer, offset, chunk, 0, length);
                int done;
                if (!WriteFile(SafeFileHandle, chunk, length, out done,
                               IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // A count of zero would never advance the loop, and a count above length is
                // impossible, so both abort the write.
                if (done <= 0 || done > length)
                    throw new IOException("Invalid pipe write count");
                offset += done; count -= done;
            }
        }

        /// <summary>
        /// Nothing is buffered here, because each Write hands its data straight to WriteFile.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The handle is disposed only on the explicit Dispose path; on the finalizer path
        /// SafeFileHandle releases itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            connected = false;
            if (disposing) SafeFileHandle.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reads and writes the wire format strictly: any unexpected shape throws instead of being
    /// skipped.
    /// </summary>
    internal static class WireCodec
    {
        internal static Request Read(string input)
        {
            // Null input, and input longer than 4096 characters, is rejected before any parsing.
            if (input == null || input.Length > 4096)
                throw new IOException("Invalid request length");
            using (JsonTextReader reader = new JsonTextReader(new StringReader(input)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                // Caps nesting depth in the reader itself; nested objects or arrays fail there
                // with a reader exception rather than an IOException.
                reader.MaxDepth = 2;
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    throw new IOException("Request object required");
                Request result = new Request();
                // Keys are compared by exact ordinal value, so a repeated key is rejected, while
                // "type" differs from "Type" and falls through to the default case.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndObject)
                    {
                        // Trailing content after the closing brace fails the whole request instead
                        // of being ignored.
                        if (reader.Read()) throw new IOException("Extra root token");
                        return result;
                    }
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new IOException("Request property required");
                    string key = (string)reader.Value;
                    // Read advances to the property's value; a false result means the input ended
                    // right after the key.
                    if (!seen.Add(key) || !reader.Read())
                        throw new IOException("Duplicate/missing property");
                    // Keys that are absent leave the Request's default values, so none of these
                    // properties is required.
                    switch (key)
                    {
                        case "Type": result.Type = Text(reader); break;
                        case "Id": result.Id = Text(reader); break;
                        case "Game": result.Game = Text(reader); break;
                        case "Operation": result.Operation = Text(reader); break;
                        case "Protocol":
                            if (reader.TokenType != JsonToken.Integer)
                                throw new IOException("Integer protocol required");
                            // Integers outside the Int32 range throw from Convert, not as an
                            // IOException.
                            result.Protocol = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                            break;
                        case "Enabled":
                            if (reader.TokenType != JsonToken.Boolean)
                                throw new IOException("Boolean Enabled required");
                            result.Enabled = (bool)reader.Value;
                            break;
                        case "Amount":
                            if (reader.TokenType != JsonToken.Integer &&
                                reader.TokenType != JsonToken.Float)
                                throw new IOException("Numeric Amount required");
                            // Integer tokens are widened, so 5 becomes 5.0; Finite then rejects
                            // any NaN or infinite value that reaches this point.
                            result.Amount = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                            Finite(result.Amount); break;
                        default: throw new IOException("Unexpected request property");
                    }
                }
                // The reader ran out of tokens before the root object's closing brace.
                throw new IOException("Unclosed request object");
            }
        }
        private static string Text(JsonTextReader r)
        {
            if (r.TokenType != JsonToken.String)
                throw new IOException("String property required");
            return (string)r.Value;
        }
        private static void Finite(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new IOException("Nonfinite wire number");
        }
        /// <summary>
        /// A null array is written as [], so both array keys always appear in the reply.
        /// </summary>
        private static void Strings(JsonTextWriter w, string key,
                                    string[] values)
        {
            w.WritePropertyName(key); w.WriteStartArray();
            foreach (string value in values ?? new string[0])
                w.WriteValue(value);
            w.WriteEndArray();
        }
        internal static string Write(Reply value)
        {
            if (value == null) throw new IOException("Missing reply");
            // Output is built in memory and returned only at the end, so an exception partway
            // through produces no partial string.
            var output = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter w = new JsonTextWriter(output) {
                   Formatting = Formatting.None,
                   Culture = CultureInfo.InvariantCulture,
                   CloseOutput = false })
            {
                w.WriteStartObject();
                w.WritePropertyName("Ok"); w.WriteValue(value.Ok);
                w.WritePropertyName("Error"); w.WriteValue(value.Error);
                w.WritePropertyName("ErrorCode"); w.WriteValue(value.ErrorCode);
                w.WritePropertyName("Game"); w.WriteValue(value.Game);
                w.WritePropertyName("Mode"); w.WriteValue(value.Mode);
                w.WritePropertyName("Version"); w.WriteValue(value.Version);
                w.WritePropertyName("Protocol"); w.WriteValue(value.Protocol);
                w.WritePropertyName("OfflinePolicyVersion");
                w.WriteValue(value.OfflinePolicyVersion);
                Strings(w, "Capabilities", value.Capabilities);
                Strings(w, "Active", value.Active);
                w.WritePropertyName("Values"); w.WriteStartObject();
                // Each entry is checked before it is written, so one non-finite value aborts the
                // whole reply with an IOException.
                foreach (var entry in value.Values)
                {
                    Finite(entry.Value);
                    w.WritePropertyName(entry.Key); w.WriteValue(entry.Value);
                }
                w.WriteEndObject();
                Finite(value.Result);
                w.WritePropertyName("Result"); w.WriteValue(value.Result);
                // Flush pushes any text the JsonTextWriter still holds into the StringWriter
                // before ToString reads it.
                w.WriteEndObject(); w.Flush();
            }
            return output.ToString();
        }
    }
}
