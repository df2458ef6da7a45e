/*
 * Resets percent-driven visuals to zero in play mode, so progress starts empty; while editing, the
 * inspector value is kept.
 */
using Sirenix.OdinInspector;
using UnityEngine;


namespace PC.WorldView
{
    [ExecuteInEditMode]
    public class PCWorldViewProgressVisualController : PCWorldViewPercentVisualController
    {
        protected override void Awake()
        {
            base.Awake();

            if (!Application.isPlaying)
            {
                return;
            }

            _Percent = 0;
        }
    }
}
