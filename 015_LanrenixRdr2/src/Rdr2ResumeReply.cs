namespace Lanrenix.Rdr2
{
    /// <summary>
    /// Resume proof in a reply (moved here from Rdr2PauseResume.cs, so that the core's Reply can carry it).
    /// </summary>
    public sealed class Rdr2ResumeReply
    {
        public int Schema = 1;
        public string Boot;
        public string ClientSeries;
        public string Proof;
        public long StoryEpoch;
        public long Episode;
        public bool ResumeGranted;
    }
}
