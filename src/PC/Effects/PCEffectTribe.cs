/*
 * Base for tribe effects: it resolves the tribe named by the description's target ID from a tribe
 * context and passes it to the derived Execute. A second entry point takes the target object
 * directly and dispatches only when that object is a tribe. Derived classes also share a helper
 * that logs a negative entry.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Effects
{
    public abstract class PCEffectTribe : PCEffect
    {
        public sealed override PCCondition.ETarget Target => PCCondition.ETarget.Tribe;

        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            IConditionTribeContext tribeContext = context as IConditionTribeContext;
            if (tribeContext == null)
            {
                return;
            }

            // A tribe missing from the tribe context is looked up in the full context only to
            // decide whether to log an error; in both cases the effect does not run.
            PCCitizenTribe tribe = tribeContext.GetTribe(effectDescription.TargetID);

            if (tribe == null)
            {
                PCCitizenTribe fullContextTribe = null;
                if (context is IConditionFullContext fullCondiotionContext)
                {
                    fullContextTribe = fullCondiotionContext.FullContext().GetTribe(effectDescription.TargetID);
                }

                if (fullContextTribe == null)
                {
                    Debug.LogError($"{nameof(PCEffectTribe)}: tribe with target id {effectDescription.TargetID} was not found in context. Please make sure that there is a starting condition with target id {effectDescription.TargetID}.");
                }
                
                return;
            }

            Execute(effectDescription, tribeContext, tribe);
        }

        /// <summary>
        /// Used when the target is already known; the context is cast with as, so a derived effect
        /// receives a null tribe context when the caller's context is not one.
        /// </summary>
        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context, VMSerializableScriptableObject target)
        {
            if (target is PCCitizenTribe tribe)
            {
                Execute(effectDescription, context as IConditionTribeContext, tribe);
                return;
            }

            Debug.LogError(nameof(PCEffectTribe) + $": {target} is not a Tribe.");
        }

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe);

        /// <summary>
        /// Logs only the tribe name, always as a negative entry.
        /// </summary>
        protected void AddTribeLog(PCCitizenTribe tribe)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName()
            };

            AddLog(PCGameEventsLogEntry.ELogType.Negative, values);
        }
    }
}
