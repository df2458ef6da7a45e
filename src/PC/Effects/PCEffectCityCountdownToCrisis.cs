/*
 * Starts a crisis countdown. Value 0 is the countdown id and value 1 the duration, which is
 * converted to ticks and passed to CountdownToCrisis on the events state.
 */
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityCountdownToCrisis", menuName = "PC/Effects/City/CountdownToCrisis")]
    public class PCEffectCityCountdownToCrisis : PCEffectCity
    {
        [Inject] private PC.GameEvents.PCGameEventsManager EventsManager;
        
        protected override int RequiredNumberOfValues => 2; // countdownId, duration

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            float duration;
            if (!TryParseToFloat(effectDescription.Values[1],out duration))
            {
                // An unparseable duration returns without starting a countdown.
                return;
            }
            // Negative durations become -1; others are divided by 0.1 and rounded, e.g. 3 gives 30
            // ticks.
            int durationInTimeTicks = duration < 0 ? -1 : Mathf.RoundToInt(duration / 0.1f);
            
            EventsManager.GetState().CountdownToCrisis(effectDescription.Values[0], durationInTimeTicks);
        }
    }
}
