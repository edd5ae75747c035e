// Stand-in for ScriptHookRDR2 .NET's RDR2.Script: a script is a class the script host constructs; the host
// raises Tick once per game frame and Aborted when it unloads the script.
using System;

namespace RDR2
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;
    }
}
