// Part of the DOTween stand-in (DG.Tweening): the hidden MonoBehaviour, on a hidden DontDestroyOnLoad GameObject made for the first tween, whose Update advances every tween by Time.deltaTime.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    internal sealed class DOTweenRunner : MonoBehaviour
    {
        private static readonly List<Tween> Tweens = new List<Tween>();
        private static DOTweenRunner Instance;

        internal static void Add(Tween tween)
        {
            if (Instance == null)
            {
                GameObject host = new GameObject("[DOTween]");
                host.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(host);
                Instance = host.AddComponent<DOTweenRunner>();
            }
            Tweens.Add(tween);
        }

        private void Update()
        {
            foreach (Tween tween in Tweens.ToArray())
            {
                try
                {
                    tween.Advance(Time.deltaTime);
                }
                catch (Exception exception)
                {
                    // A failing callback kills only its own tween, as DOTween's safe mode does.
                    Debug.LogException(exception);
                    tween.Kill();
                }
            }
            Tweens.RemoveAll(tween => tween.IsKilled);
        }
    }
}
