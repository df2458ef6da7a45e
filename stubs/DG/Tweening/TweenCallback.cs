// Stand-in for DOTween's TweenCallback (DG.Tweening): a callback without arguments.
namespace DG.Tweening
{
    public delegate void TweenCallback();
}
