using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GarvaRel.Host
{
    /// <summary>
    /// dotnet run --project examples/Host -- NNN_Folder [frames]
    /// Loads the part's built assembly, starts it as its host would, runs the frames (default 3), shuts
    /// it down and exits 0; what the part logs goes to the console. Exit 2: bad arguments, or nothing
    /// to start (no such folder, not built, no start a known host kind calls).
    /// </summary>
    internal static class Program
    {
        /// <summary>The host kinds, asked in order. A new kind is a class implementing IHostKind, added here.</summary>
        static readonly IHostKind[] Kinds = { new BepInExHost(), new GodotHost(), new RimWorldModHost(), new AppDomainManagerHost(), new Rdr2ScriptHost(), new CityLoadModHost() };

        internal static void Say(string line) { Console.Out.WriteLine("[Host] " + line); }

        static int Main(string[] args)
        {
            int code = Run(args);
            Console.Out.Flush();
            // The part may leave foreground threads (e.g. a pipe server) behind; the run ends here.
            Environment.Exit(code);
            return code;
        }

        static int Run(string[] args)
        {
            int frames = 3;
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && (!int.TryParse(args[1], out frames) || frames < 0)))
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/Host -- NNN_Folder [frames]");
                return 2;
            }
            string root = PartAssembly.FindRoot(Directory.GetCurrentDirectory());
            if (root == null) { Console.Error.WriteLine("Run it inside the repository: no GarvaRel.sln or .git above " + Directory.GetCurrentDirectory()); return 2; }
            string folder = args[0].TrimEnd('/', '\\');
            string path;
            try { path = PartAssembly.Locate(Path.Combine(root, folder)); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
            if (!File.Exists(path)) { Console.Error.WriteLine("Not built: " + path + " (dotnet build " + folder + ")"); return 2; }

            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Say("unhandled exception on a thread of the part (the runtime ends the process): " + e.ExceptionObject);
            Assembly part = PartAssembly.Load(path);
            Say("loaded " + part.GetName().Name + " from " + Path.GetRelativePath(root, path));
            IHostKind kind = Kinds.FirstOrDefault(k => k.Recognizes(part));
            if (kind == null)
            {
                Say("no start that a known host calls (" + string.Join(", ", Kinds.Select(k => k.Name)) + ") in " + part.GetName().Name);
                return 2;
            }
            Say("host: " + kind.Name + ", " + frames + " frame(s)");
            try { kind.Run(part, frames); }
            catch (Exception e) { Say("the run stopped with " + e); }
            Say("done");
            return 0;
        }
    }
}
