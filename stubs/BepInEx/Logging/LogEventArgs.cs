// Stand-in for BepInEx 5's BepInEx.Logging.LogEventArgs: plain, for running the parts outside the game
// (named, not built, by the parts).
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
    }
}
