// Stand-in for DOTween's DG.Tweening.Tween and TweenCallback: only the completion callback field
// that part 014 reads, plain.
namespace DG.Tweening
{
    public delegate void TweenCallback();

    public abstract class Tween
    {
        public TweenCallback onComplete;
    }
}
