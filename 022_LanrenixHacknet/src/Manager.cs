/*
 * Runs as the process's AppDomain manager, checking a fixed set of files against pinned SHA-256
 * digests and then passing the main executable's assembly to a runtime loaded from the package
 * folder. InitializeNewDomain opens and hashes every pinned file, keeps those streams and the
 * package folder's ancestor directories open, and then hooks the assembly resolve and load events.
 * Whichever path first sees the verified executable calls TryInstall, which loads the runtime once
 * and invokes its Install method; Exit later invokes Shutdown. Any failure calls Release, which
 * unhooks the handlers and closes every held handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace Lanrenix.Hacknet {
  public sealed class Manager : AppDomainManager {
    static string root;
    /// <summary>
    /// Set by TryInstall before Install runs, so a second sighting of the executable is ignored.
    /// </summary>
    static Assembly runtime;
    /// <summary>
    /// Verified streams kept open with read-only sharing until Release, so the hashed bytes cannot
    /// be rewritten.
    /// </summary>
    static FileStream[] pins;
    static readonly List<SafeFileHandle> directories = new List<SafeFileHandle>();
    [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder text, uint capacity, uint flags);
    public override void InitializeNewDomain(AppDomainSetup setup) {
      try {
        // Only a 32-bit process, the default domain and a version 4 runtime proceed; anything else
        // returns without hooking.
        if (IntPtr.Size != 4 || !AppDomain.CurrentDomain.IsDefaultAppDomain() || Environment.Version.Major != 4) return;
        root = Path.GetDirectoryName(Path.GetFullPath(typeof(Manager).Assembly.Location));
        // Trimming matters because ApplicationBase may end in a separator: "C:\G\" becomes "C:\G"
        // and then equals root.
        if (!string.Equals(Path.GetFullPath(setup.ApplicationBase).TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) return;
        List<FileStream> opened = new List<FileStream>();
        try {
          // Walks from the package folder up to the drive root, for example C:\G\Lanrenix.Hacknet,
          // then C:\G, then C:\. GetDirectoryName returns null after C:\, which ends the loop.
          for (string p = Path.Combine(root, "Lanrenix.Hacknet"); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse package ancestor.");
            // Flag 0x2000000 is FILE_FLAG_BACKUP_SEMANTICS, which lets CreateFile open a
            // directory. Share mode 3 allows reading and writing but not deletion.
            SafeFileHandle directory = CreateFile(p, 0, 3, IntPtr.Zero, 3, 0x2000000, IntPtr.Zero);
            if (directory.IsInvalid) throw new IOException("Cannot pin package directory.");
            directories.Add(directory);
          }
          foreach (KeyValuePair<string,string> item in BootstrapPins.Files) {
            string path = Path.Combine(root, item.Key); RejectReparse(path, root);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            opened.Add(stream); DemandPhysical(stream.SafeFileHandle, path);
            // BitConverter yields "B4-D7-…"; removing the dashes gives the upper-case hex form
            // stored in the table.
            using (SHA256 sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != item.Value) throw new InvalidDataException("Package/original identity mismatch.");
          }
          // Published only after every file passes; on failure, the catch closes the streams and
          // the outer catch's Release closes the directory handles.
          pins = opened.ToArray();
        } catch { foreach (FileStream stream in opened) stream.Dispose(); throw; }
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        AppDomain.CurrentDomain.AssemblyLoad += Loaded;
        // Covers an executable that loaded before the handlers were attached.
        foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) TryInstall(loaded);
        AppDomain.CurrentDomain.ProcessExit += Exit;
      } catch { Release(); }
    }
    static void Loaded(object sender, AssemblyLoadEventArgs e) { try { TryInstall(e.LoadedAssembly); } catch { Release(); } }
    static void TryInstall(Assembly original) {
      if (runtime != null || original.GetName().Name != "Hacknet" ||
          !string.Equals(Path.GetFullPath(original.Location), Path.Combine(root, "Hacknet.exe"), StringComparison.OrdinalIgnoreCase)) return;
      foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
        string key = "Lanrenix.Hacknet/" + loaded.GetName().Name + ".dll";
        // A pinned dependency already loaded from another location would be used instead of the
        // verified copy, so installation is refused.
        if (BootstrapPins.Files.ContainsKey(key) && !string.Equals(Path.GetFullPath(loaded.Location), Path.GetFullPath(Path.Combine(root, key)), StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("Dependency already loaded from another path.");
      }
      runtime = Assembly.LoadFrom(Path.Combine(root, "Lanrenix.Hacknet/Lanrenix.Hacknet.Runtime.dll"));
      runtime.GetType("Lanrenix.Hacknet.Native", true).GetMethod("Install").Invoke(null, new object[] { original });
    }
    static Assembly Resolve(object sender, ResolveEventArgs e) {
      var requested = new AssemblyName(e.Name);
      string key = "Lanrenix.Hacknet/" + requested.Name + ".dll";
      if (root == null || !BootstrapPins.Files.ContainsKey(key)) return null;
      string path = Path.Combine(root, key);
      // Full names must match exactly, including version and public key token; otherwise the
      // request is left to other resolvers.
      if (AssemblyName.GetAssemblyName(path).FullName != requested.FullName) return null;
      return Assembly.LoadFrom(path);
    }
    static void RejectReparse(string path, string limit) {
      string full = Path.GetFullPath(path);
      // Checks whether the path lies inside limit. Without the separator, "C:\G2" would pass for
      // limit "C:\G".
      if (!full.StartsWith(limit + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
          !string.Equals(full, limit, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Outside package root.");
      for (string current = full; !string.IsNullOrEmpty(current);) {
        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse path.");
        // Stops at limit; directories above it were already checked by the loop in
        // InitializeNewDomain.
        if (string.Equals(current, limit, StringComparison.OrdinalIgnoreCase)) break;
        current = Path.GetDirectoryName(current);
      }
    }
    static void Exit(object sender, EventArgs e) {
      try { if (runtime != null) runtime.GetType("Lanrenix.Hacknet.Native", true).GetMethod("Shutdown").Invoke(null, null); }
      catch {} finally { Release(); }
    }
    static void DemandPhysical(SafeFileHandle handle, string expected) {
      StringBuilder text = new StringBuilder(1024);
      uint result = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0);
      // With flags 0, the returned path has the \\?\ prefix, so C:\G\FNA.dll must come back as
      // \\?\C:\G\FNA.dll. A result at or above capacity means the buffer was too small.
      if (result == 0 || result >= text.Capacity || !string.Equals(text.ToString(), @"\\?\" + Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Physical file path mismatch.");
    }
    static void Release() {
      AppDomain.CurrentDomain.AssemblyResolve -= Resolve; AppDomain.CurrentDomain.AssemblyLoad -= Loaded;
      if (pins != null) foreach (FileStream stream in pins) stream.Dispose(); pins = null;
      foreach (SafeFileHandle directory in directories) directory.Dispose();
      directories.Clear();
    }
  }
}
