// Stand-in for DOTween's Tweener (DG.Tweening): a tween that moves one value of its target.
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tweener : Tween
    {
        protected Tweener(Object target) : base(target)
        {
        }
    }
}
