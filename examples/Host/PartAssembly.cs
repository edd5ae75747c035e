using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;

namespace GarvaRel.Host
{
    /// <summary>Finds a part's built assembly from its folder's single .csproj and loads it with its dependencies.</summary>
    internal static class PartAssembly
    {
        /// <summary>The folder holding GarvaRel.sln or .git, walking up from start.</summary>
        internal static string FindRoot(string start)
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "GarvaRel.sln")) || Directory.Exists(Path.Combine(dir.FullName, ".git")) || File.Exists(Path.Combine(dir.FullName, ".git")))
                    return dir.FullName;
            return null;
        }

        /// <summary>
        /// "&lt;part&gt;/bin/Debug/&lt;TargetFramework or net10.0&gt;/&lt;AssemblyName or project file name&gt;.dll".
        /// Throws with a message for the user where the folder has no single project.
        /// </summary>
        internal static string Locate(string partFolder)
        {
            if (!Directory.Exists(partFolder)) throw new FileNotFoundException("No such part folder: " + partFolder);
            string[] projects = Directory.GetFiles(partFolder, "*.csproj", SearchOption.TopDirectoryOnly);
            if (projects.Length != 1) throw new FileNotFoundException("Expected one .csproj in " + partFolder + ", found " + projects.Length + ".");
            XDocument project = XDocument.Load(projects[0]);
            string assemblyName = Property(project, "AssemblyName") ?? Path.GetFileNameWithoutExtension(projects[0]);
            string framework = Property(project, "TargetFramework") ?? "net10.0";
            return Path.Combine(partFolder, "bin", "Debug", framework, assemblyName + ".dll");
        }

        static string Property(XDocument project, string name)
        {
            return project.Descendants().Where(e => e.Name.LocalName == name && e.Parent != null && e.Parent.Name.LocalName == "PropertyGroup")
                .Select(e => e.Value.Trim()).LastOrDefault(v => v.Length > 0 && !v.Contains("$("));
        }

        /// <summary>
        /// Loads the part into the default context. Its references resolve first to the host's own
        /// assemblies (UnityEngine, BepInEx, 0Harmony, HarmonyX, Newtonsoft.Json: the same copies, so
        /// the types match), then to the files in the part's output folder.
        /// </summary>
        internal static Assembly Load(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
                if (loaded != null) return loaded;
                string candidate = Path.Combine(folder, name.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
        }
    }
}
