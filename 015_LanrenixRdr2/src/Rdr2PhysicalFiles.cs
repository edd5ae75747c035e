using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Lanrenix.Rdr2
{
    /// <summary>
    /// What the startup check reads of the running process: the game image, the system directory, every
    /// loaded native module, and the three managed images (script API, this module, Json).
    /// </summary>
    public interface IRdr2StartupEnvironment
    {
        string ProcessImage { get; }
        string SystemDirectory { get; }
        string[] LoadedNativePaths { get; }
        Rdr2ManagedImage Api { get; }
        Rdr2ManagedImage Own { get; }
        Rdr2ManagedImage Json { get; }
    }

    /// <summary>
    /// Size, uppercase SHA-256 and (for the game executable) file version of one file.
    /// </summary>
    public sealed class Rdr2FileIdentity
    {
        public long Bytes;
        public string Hash;
        public string Version;
    }

    public interface IRdr2Files
    {
        bool Safe(string path);
        Rdr2FileIdentity Read(string path, bool version);
    }

    /// <summary>
    /// The files on disk. A path is safe when it is rooted and already in full form, and neither it nor
    /// any existing folder above it is a reparse point (link or junction), so a read cannot be led
    /// elsewhere. The path itself need not exist yet (the diagnostic log is created after the check).
    /// </summary>
    public sealed class Rdr2PhysicalFiles : IRdr2Files
    {
        public bool Safe(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                    !string.Equals(Path.GetFullPath(path), path, StringComparison.OrdinalIgnoreCase)) return false;
                for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                    if ((File.Exists(current) || Directory.Exists(current)) &&
                        (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                return true;
            }
            catch { return false; }
        }

        public Rdr2FileIdentity Read(string path, bool version)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var identity = new Rdr2FileIdentity { Bytes = stream.Length, Hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") };
                if (version) identity.Version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
                return identity;
            }
        }
    }

    /// <summary>
    /// The RDR2.exe builds this module supports: file version, size and SHA-256 of each. The rows are
    /// not known here, so no build matches and the startup check refuses.
    /// </summary>
    public static class Rdr2BuildProfile
    {
        private static readonly Rdr2FileIdentity[] Supported = new Rdr2FileIdentity[0];

        public static bool Matches(string version, long bytes, string hash)
        {
            foreach (var row in Supported)
                if (row.Version == version && row.Bytes == bytes && row.Hash == hash) return true;
            return false;
        }
    }
}
