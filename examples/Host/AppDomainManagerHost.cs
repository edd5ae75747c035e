using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace GarvaRel.Host
{
    /// <summary>
    /// A .NET Framework AppDomainManager (022): a type that only .NET Framework has, so the part runs in
    /// a process of its own under Mono. examples/AppDomainManagerLauncher does the runtime's part there
    /// (creates the manager, calls InitializeNewDomain); its output comes to this console. The runtime
    /// has no frames or ticks to run: the frame count is not used.
    /// </summary>
    internal sealed class AppDomainManagerHost : IHostKind
    {
        public string Name { get { return "AppDomainManager (.NET Framework, under Mono)"; } }

        public bool Recognizes(Assembly part) { return ManagerType(part.Location) != null; }

        public void Run(Assembly part, int frames)
        {
            string root = PartAssembly.FindRoot(Path.GetDirectoryName(part.Location));
            string launcher = Path.Combine(root, "examples", "AppDomainManagerLauncher", "bin", "Debug", "net48", "AppDomainManagerLauncher.exe");
            if (!File.Exists(launcher)) throw new FileNotFoundException("Not built: " + launcher + " (dotnet build examples/AppDomainManagerLauncher)");
            var start = new ProcessStartInfo("mono") { UseShellExecute = false };
            foreach (string argument in new[] { launcher, part.Location, ManagerType(part.Location) }) start.ArgumentList.Add(argument);
            Program.Say("mono " + Path.GetRelativePath(root, launcher) + " " + Path.GetRelativePath(root, part.Location) + " " + start.ArgumentList[2]);
            Console.Out.Flush();
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Program.Say("mono exited with " + process.ExitCode);
            }
        }

        /// <summary>The full name of the first type in the file whose base type is System.AppDomainManager, or null.</summary>
        static string ManagerType(string path)
        {
            using (var pe = new PEReader(File.OpenRead(path)))
            {
                if (!pe.HasMetadata) return null;
                MetadataReader md = pe.GetMetadataReader();
                foreach (TypeDefinition type in md.TypeDefinitions.Select(md.GetTypeDefinition))
                {
                    if (type.BaseType.Kind != HandleKind.TypeReference) continue;
                    TypeReference baseType = md.GetTypeReference((TypeReferenceHandle)type.BaseType);
                    if (md.GetString(baseType.Namespace) == "System" && md.GetString(baseType.Name) == "AppDomainManager")
                        return md.GetString(type.Namespace) + "." + md.GetString(type.Name);
                }
            }
            return null;
        }
    }
}
