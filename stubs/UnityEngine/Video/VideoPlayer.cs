// Stand-in for Unity's UnityEngine.Video.VideoPlayer: plain, for running the parts outside the game (named by type only so far).
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
    }
}
