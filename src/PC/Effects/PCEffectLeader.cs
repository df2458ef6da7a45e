/*
 * Base for effects that act on a leader. It finds the leader for the description's TargetID in the
 * leader context, or receives the leader directly as a target from a conditional description. It
 * then calls the subclass's leader-specific Execute.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.Effects
{
    public abstract class PCEffectLeader : PCEffect
    {
        public sealed override PCCondition.ETarget Target => PCCondition.ETarget.Leader;

        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // A context that is not a leader context is ignored without logging.
            if (!(context is IConditionLeaderContext conditionLeaderContext)) return;

            PCCitizenLeader leader = conditionLeaderContext.GetLeader(effectDescription.TargetID);
            
            // no leader found - probably we executing an outcome effect, where starting condition is not a leader condition
            if (leader == null)
            {
                // try to find in full context
                PCCitizenLeader leaderInFullContext = null;
                // The full context is checked only to decide whether to log; a leader found only
                // there suppresses the error, but the effect still does not run because of the
                // return below.
                if (context is IConditionFullContext fullContext)
                {
                    leaderInFullContext = fullContext.FullContext().GetLeader(effectDescription.TargetID);
                }
                
                // did not find a leader
                if (leaderInFullContext == null)
                {
                    Debug.LogError($"{nameof(PCEffectLeader)}: leader with target id {effectDescription.TargetID} was not found in context. Please make sure that there is a starting condition with target id {effectDescription.TargetID}.");
                }
                
                return;
            }
            
            Execute(effectDescription, conditionLeaderContext, leader);
        }

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionLeaderContext context, PCCitizenLeader leader);
        
        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context, VMSerializableScriptableObject target)
        {
            if (target is PCCitizenLeader citizenLeader)
            {
                // The "as" cast gives null when the context is not a leader context, so in that
                // case the subclass receives a null context.
                Execute(effectDescription, context as IConditionLeaderContext, citizenLeader);
            }
            else
            {
                Debug.LogError($"{nameof(PCEffectLeader)}: {target} is not a Leader.");
            }
        }
    }
}
