/*
 * Base class for conditions whose target is a location. It requires the context to be a
 * PCGameEventInstance and hands that event to CheckLocationCondition, which every subclass must
 * implement.
 */
using PC.GameEvents;
using UnityEngine;

namespace PC.Conditions
{
    public abstract class PCConditionLocation : PCCondition
    {
        protected abstract bool CheckLocationCondition(PCConditionDescription conditionDescription, PCGameEventInstance eventInstance);

        public sealed override ETarget Target => ETarget.Location;

        /// <summary>
        /// ExtraContextType is not consulted here, and this override is not sealed. Any other
        /// context type is logged and yields false.
        /// </summary>
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            var eventInstace = context as PCGameEventInstance;
            if (eventInstace == null)
            {
                Debug.LogError("Context is not GameEventInstance");
                return false;
            }
            return CheckLocationCondition(conditionDescription, eventInstace);
        }
    }
}
