// Part of the LeanTween stand-in (global namespace): the hidden MonoBehaviour, on a hidden DontDestroyOnLoad GameObject made for the first tween, whose Update advances every tween.
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class LeanTweenRunner : MonoBehaviour
{
    private static readonly List<LTDescr> Tweens = new List<LTDescr>();
    private static LeanTweenRunner Instance;

    internal static void Add(LTDescr descr)
    {
        if (Instance == null)
        {
            GameObject host = new GameObject("[LeanTween]");
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<LeanTweenRunner>();
        }
        // This list has no size limit, unlike LeanTween, which caps simultaneous tweens at 400
        // unless init sets another number.
        Tweens.Add(descr);
    }

    internal static void Cancel(int id)
    {
        foreach (LTDescr descr in Tweens)
        {
            if (descr.id == id)
            {
                descr.IsDone = true;
            }
        }
    }

    internal static void CancelAll()
    {
        foreach (LTDescr descr in Tweens)
        {
            descr.IsDone = true;
        }
        Tweens.Clear();
    }

    private void Update()
    {
        foreach (LTDescr descr in Tweens.ToArray())
        {
            try
            {
                descr.Advance();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                descr.IsDone = true;
            }
        }
        Tweens.RemoveAll(descr => descr.IsDone);
    }
}
