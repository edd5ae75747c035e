namespace GarvaRel.Turmoil
{
    /// <summary>
    /// The lifecycle steps the hooks report; Listener and ReadNoop are only pushed and popped.
    /// </summary>
    internal enum Kind { Bootstrap, Source, Scene, Profile, Awake, Setup, Resume, Reset, Generator, DelayedDispose, Delayed, HudAwake, HudStart, Finance, Listener, Update, Save, SaveFile, Exit, Destroy, Pause, ReadNoop }

    /// <summary>
    /// One open lifecycle step on Lifecycle's stack. An Ignored boundary was never pushed.
    /// </summary>
    internal sealed class Boundary
    {
        internal Kind Kind;
        internal object Owner;
        internal Boundary Parent;
        internal long Generation;
        internal bool Ignored, ResumeNeeded, Success, Normal, Yielded, Rebuilt;
        internal int Phase;
        internal World World;
        internal object Iterator;
    }
}
