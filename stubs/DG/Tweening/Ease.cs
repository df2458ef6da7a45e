// Stand-in for DOTween's Ease (DG.Tweening): how a tween's progress is shaped over its duration.
namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        /// <summary>DOTween's default: fast start, slowing towards the end.</summary>
        OutQuad
    }
}
