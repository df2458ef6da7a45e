// Stand-in for LeanTween's LTDescr (global namespace): one tween, its settings and callbacks.
using System;
using UnityEngine;

public class LTDescr
{
    private readonly float From;
    private readonly float To;
    private readonly float Duration;
    private float DelayLeft;
    private bool UseUnscaledTime;
    private Action<float> UpdateAction;
    private Action CompleteAction;
    private Action StartAction;
    private bool Started;
    private float Passed;

    internal LTDescr(int id, float from, float to, float duration)
    {
        this.id = id;
        From = from;
        To = to;
        Duration = duration;
    }

    public int id { get; }

    internal bool IsDone { get; set; }

    public LTDescr setOnUpdate(Action<float> onUpdate)
    {
        UpdateAction = onUpdate;
        return this;
    }

    public LTDescr setOnComplete(Action onComplete)
    {
        CompleteAction = onComplete;
        return this;
    }

    /// <summary>Called once, when the tween starts after its delay.</summary>
    public LTDescr setOnStart(Action onStart)
    {
        StartAction = onStart;
        return this;
    }

    /// <summary>With true the tween runs on unscaled time, so pausing the game does not stop it.</summary>
    public LTDescr setIgnoreTimeScale(bool useUnScaledTime)
    {
        UseUnscaledTime = useUnScaledTime;
        return this;
    }

    public LTDescr setDelay(float delay)
    {
        DelayLeft = delay;
        return this;
    }

    internal void Advance()
    {
        if (IsDone)
        {
            return;
        }

        float delta = UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        if (DelayLeft > 0f)
        {
            DelayLeft -= delta;
            if (DelayLeft > 0f)
            {
                return;
            }
            delta = -DelayLeft;
            DelayLeft = 0f;
        }

        if (!Started)
        {
            Started = true;
            StartAction?.Invoke();
        }

        Passed += delta;
        // This stub always interpolates linearly between From and To, while LeanTween lets setEase
        // choose the easing curve.
        float ratio = Duration <= 0f ? 1f : Mathf.Min(1f, Passed / Duration);
        UpdateAction?.Invoke(From + (To - From) * ratio);

        if (ratio >= 1f && !IsDone)
        {
            IsDone = true;
            CompleteAction?.Invoke();
        }
    }
}
