// Stand-in for LeanTween (global namespace): starts value tweens and delayed calls that the hidden runner advances each frame, cancels them by id.
using System;

public static class LeanTween
{
    private static int NextId;

    /// <summary>Tweens a float from one value to another over time seconds (linear).</summary>
    public static LTDescr value(float from, float to, float time)
    {
        LTDescr descr = new LTDescr(NextId++, from, to, time);
        LeanTweenRunner.Add(descr);
        return descr;
    }

    /// <summary>Calls callback once delayTime seconds have passed.</summary>
    public static LTDescr delayedCall(float delayTime, Action callback)
    {
        LTDescr descr = new LTDescr(NextId++, 0f, 0f, delayTime);
        descr.setOnComplete(callback);
        LeanTweenRunner.Add(descr);
        return descr;
    }

    /// <summary>Stops the tween with this id without calling its callbacks.</summary>
    public static void cancel(int uniqueId)
    {
        LeanTweenRunner.Cancel(uniqueId);
    }

    /// <summary>Stops every tween without calling their callbacks.</summary>
    public static void reset()
    {
        LeanTweenRunner.CancelAll();
    }
}
