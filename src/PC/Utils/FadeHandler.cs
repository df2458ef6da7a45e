/*
 * Runs fades between 0 and a target value using LeanTween value tweens on unscaled time, reporting
 * each step through a callback. Starting either direction cancels the other, and an ID of -1 marks
 * a direction as idle.
 */
using System;
using IXRANEX;

namespace PC.Utils
{
    [JsonIgnoreSerialization]
    public class FadeHandler
    {
        /// <summary>
        /// Upper end of every fade; 1 until Initialize sets it.
        /// </summary>
        private float TargetValue = 1f;
        private int FadeOut_ID = -1;
        private int FadeIn_ID = -1;

        private float FadeOutDuration;
        private float FadeInDuration;

        public float GetTargetValue() => TargetValue;

        public bool IsDuringFade => FadeIn_ID >= 0 || FadeOut_ID >= 0;

        /// <summary>
        /// Until this is called, both durations are 0.
        /// </summary>
        public void Initialize(float fadeInDuration, float fadeOutDuration, float targetValue)
        {
            FadeInDuration = fadeInDuration;
            FadeOutDuration = fadeOutDuration;
            TargetValue = targetValue;
        }

        public void FadeOut(Action<float> onUpdateAction, Action onCompleteAction)
        {
            CancelAllFades();
            // Always starts at TargetValue, not at the current value. Cancelling a fade-in halfway
            // (0.5 of a target of 1) and then fading out restarts the value from 1.
            FadeOut_ID = LeanTween.value(TargetValue, 0f, FadeOutDuration)
                .setOnUpdate(val => { onUpdateAction?.Invoke(val); })
                .setOnComplete(() =>
                {
                    onCompleteAction?.Invoke();
                    // The ID is reset after the callback, so IsDuringFade is still true while
                    // onCompleteAction runs.
                    FadeOut_ID = -1;
                })
                .setIgnoreTimeScale(true)
                .id;
        }

        public void FadeIn(Action onStartAction = null, Action<float> onUpdateAction = null,
            Action onCompleteAction = null)
        {
            CancelAllFades();
            FadeIn_ID = LeanTween.value(0f, TargetValue, FadeInDuration)
                .setOnStart(() => { onStartAction?.Invoke(); })
                .setOnUpdate(val => { onUpdateAction?.Invoke(val); })
                .setOnComplete(() =>
                {
                    onCompleteAction?.Invoke();
                    FadeIn_ID = -1;
                })
                .setIgnoreTimeScale(true)
                .id;
        }

        /// <summary>
        /// Cancelled fades have their IDs reset here, so IsDuringFade becomes false at once.
        /// </summary>
        public void CancelAllFades()
        {
            if (FadeIn_ID >= 0)
            {
                LeanTween.cancel(FadeIn_ID);
                FadeIn_ID = -1;
            }

            if (FadeOut_ID >= 0)
            {
                LeanTween.cancel(FadeOut_ID);
                FadeOut_ID = -1;
            }
        }
    }
}
