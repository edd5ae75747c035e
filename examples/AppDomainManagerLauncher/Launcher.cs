using System;
using System.Reflection;

namespace GarvaRel.Host
{
    /// <summary>
    /// mono AppDomainManagerLauncher.exe &lt;part.dll&gt; &lt;manager type&gt;
    /// Does what the .NET Framework runtime does for an AppDomainManager configured for a program
    /// (appDomainManagerAssembly/appDomainManagerType in its .config, or APPDOMAIN_MANAGER_ASM/TYPE):
    /// creates the manager in the default domain and calls InitializeNewDomain with that domain's
    /// setup. Then the program ends, which raises ProcessExit for whatever the manager hooked.
    /// </summary>
    internal static class Launcher
    {
        static int Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("usage: mono AppDomainManagerLauncher.exe <part.dll> <manager type>"); return 2; }
            Assembly part = Assembly.LoadFrom(args[0]);
            var manager = (AppDomainManager)Activator.CreateInstance(part.GetType(args[1], true));
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            Console.Out.WriteLine("[Host] " + args[1] + " created; process " + (IntPtr.Size * 8) + "-bit, CLR " + Environment.Version +
                ", default domain " + AppDomain.CurrentDomain.IsDefaultAppDomain() + ", ApplicationBase " + setup.ApplicationBase);
            manager.InitializeNewDomain(setup);
            Console.Out.WriteLine("[Host] InitializeNewDomain returned; ending the process (ProcessExit)");
            return 0;
        }
    }
}
