/*
 * Base for effects that act on an actor. It finds the actor for the description's TargetID in the
 * actor context, or receives the actor directly as a target from a conditional description. It
 * then calls the subclass's actor-specific Execute.
 */
using PC.Actors;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.Effects
{
    public abstract class PCEffectActor : PCEffect
    {
        public sealed override PCCondition.ETarget Target => PCCondition.ETarget.Actor;

        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // A context that is not an actor context is ignored without logging.
            if (!(context is IConditionActorContext conditionActorContext)) return;

            PCActorInstance actor = conditionActorContext.GetActor(effectDescription.TargetID);
            
            // no actor found - probably we executing an outcome effect, where starting condition is not an actor condition
            if (actor == null)
            {
                // try to find in full context
                PCActorInstance actorInFullContext = null;
                // The full context is checked only to decide whether to log; an actor that is
                // found only there suppresses the error, but the effect still does not run because
                // of the return below.
                if (context is IConditionFullContext fullContext)
                {
                    actorInFullContext = fullContext.FullContext().GetActor(effectDescription.TargetID);
                }
                
                // did not find an actor
                if (actorInFullContext == null)
                {
                    Debug.LogError($"{nameof(PCEffectActor)}: actor with target id {effectDescription.TargetID} was not found in context. Please make sure that there is a starting condition with target id {effectDescription.TargetID}.");
                }
                
                return;
            }
            
            Execute(effectDescription, conditionActorContext, actor);
        }

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionActorContext context, PCActorInstance actor);
        
        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context, VMSerializableScriptableObject target)
        {
            if (target is PCActorInstance actorInstance)
            {
                // The "as" cast gives null when the context is not an actor context, so in that
                // case the subclass receives a null context.
                Execute(effectDescription, context as IConditionActorContext, actorInstance);
            }
            else
            {
                Debug.LogError($"{nameof(PCEffectActor)}: {target} is not an Actor.");
            }
        }
    }
}
