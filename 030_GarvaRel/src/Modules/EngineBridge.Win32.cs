/*
 * Creates the bridge's named pipe with an access list that admits only the user running this
 * process. CreateServer reads the user SID from the process token and writes it into an SDDL
 * string. It converts that string into a security descriptor and hands it to CreateNamedPipeW,
 * then wraps the raw handle in a NamedPipeServerStream. The finally block releases the token, SID
 * buffer, SID string and descriptor that were acquired, whether creation succeeds or throws.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GarvaRel.Modules
{
    public sealed partial class EngineBridge
    {
        /// <summary>
        /// Mirrors the Win32 SECURITY_ATTRIBUTES layout field for field; Length must hold the
        /// struct size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public IntPtr Descriptor;
            public int Inherit;
        }

        [DllImport("advapi32", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int kind, IntPtr info,
            int length, out int needed);

        [DllImport("advapi32", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);

        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
            SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string text, uint revision, out IntPtr descriptor, out uint size);

        [DllImport("kernel32", EntryPoint = "CreateNamedPipeW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateNamedPipe(string name, uint openMode, uint mode,
            uint instances, uint output, uint input, uint timeout, ref SecurityAttributes secure);

        [DllImport("kernel32", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32", EntryPoint = "CancelIoEx", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);

        [DllImport("kernel32", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr handle);

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            IntPtr token = IntPtr.Zero, info = IntPtr.Zero, sidText = IntPtr.Zero,
                descriptor = IntPtr.Zero;
            try
            {
                const int TokenUser = 1;
                // -1 is the current-process pseudo-handle and 0x0008 is TOKEN_QUERY, which is
                // enough to read token information.
                if (!OpenProcessToken(new IntPtr(-1), 0x0008, out token))
                    throw new Win32Exception();
                // This first call passes no buffer only to learn the required size, so its failure
                // is expected and ignored. The size is then bounded before allocating.
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out int needed);
                if (needed < IntPtr.Size || needed > 65536) throw new IOException("Invalid token");
                info = Marshal.AllocHGlobal(needed);
                const uint SddlRevision1 = 1;
                // TOKEN_USER starts with a pointer to the user SID. The SDDL "D:P(A;;GA;;;sid)" is
                // a protected DACL with a single ACE granting generic-all to that SID.
                if (!GetTokenInformation(token, TokenUser, info, needed, out needed) ||
                    !ConvertSidToStringSid(Marshal.ReadIntPtr(info), out sidText) ||
                    !ConvertStringSecurityDescriptorToSecurityDescriptor("D:P(A;;GA;;;" +
                        Marshal.PtrToStringUni(sidText) + ")", SddlRevision1, out descriptor,
                        out uint descriptorLength))
                    throw new Win32Exception();
                // Inherit stays 0, so the pipe handle is not inheritable by child processes.
                var security = new SecurityAttributes
                {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = descriptor
                };
                // 0x00080003 is duplex access plus FILE_FLAG_FIRST_PIPE_INSTANCE, so creation
                // fails if the name already exists. Mode 8 is PIPE_REJECT_REMOTE_CLIENTS in byte,
                // blocking mode, with one instance, 4096-byte buffers and the default timeout.
                IntPtr handle = CreateNamedPipe(@"\\.\pipe\" + pipeName, 0x00080003, 8,
                    1, 4096, 4096, 0, ref security);
                // Failure normally returns INVALID_HANDLE_VALUE (-1); zero is rejected as well.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) throw new Win32Exception();
                // The SafePipeHandle owns the raw handle from here, so if the stream constructor
                // throws, the handle is closed before rethrowing.
                var safe = new SafePipeHandle(handle, true);
                try { return new NamedPipeServerStream(PipeDirection.InOut, false, false, safe); }
                catch { safe.Close(); throw; }
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
                if (sidText != IntPtr.Zero) LocalFree(sidText);
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }
    }
}
