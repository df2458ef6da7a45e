/*
 * Base class for conditions whose target is an actor. It fixes Target to Actor and routes every
 * check through CheckCondition, which picks a path from ExtraContextType. With no extra context it
 * fetches the actor by TargetId from an actor context and calls CheckActorCondition. In Tribe mode
 * it also resolves a tribe from the description's additional tribe id and calls
 * CheckActorAndTribeCondition. GetFulfillingTargets filters the manager's affiliated actors
 * through the same two hooks, so a subclass only has to override the hook that matches its
 * ExtraContextType.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Actors;
using PC.Citizens;
using PC.Effects;
using UnityEngine;
using IXRANEX;
using Zenject;


namespace PC.Conditions
{
    public abstract class PCConditionActor : PCCondition
    {
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCActorsManager ActorsManager;

        public sealed override ETarget Target => ETarget.Actor;

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string,
        string> parameters)
        {
            // The "Actor" entry is added only when the context really is an actor context and the
            // actor lookup tests true. Dictionary.Add throws if the caller's dictionary already
            // has an "Actor" key.
            if (TryCastToActorsContext(context, out var actorsContext))
            {
                if (actorsContext.GetActor(conditionDescription.TargetId))
                    parameters.Add("Actor", actorsContext.GetActor(conditionDescription.TargetId).GetLocalizedName());
            }
        }

        protected bool TryCastToActorsContext(IConditionContext context, out IConditionActorContext actorContext)
        {
            // The `as` cast yields null instead of throwing when the context has the wrong type,
            // so a mismatch is logged as an error and turned into a false result.
            actorContext = context as IConditionActorContext;
            if (actorContext == null)
            {
                Debug.LogError($"{nameof(PCConditionActor)}.{nameof(TryCastToActorsContext)}: actorContext is null - cast from {context}");
                return false;
            }
            return true;
        }

        protected sealed override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (ExtraContextType == ExtraContextType.DoesNotExist)
            {
                // Short-circuiting means the actor is looked up only after the cast succeeds.
                return TryCastToActorsContext(context, out var actorContext)
                    && CheckActorCondition(actorContext.GetActor(conditionDescription.TargetId), conditionDescription);
            }
            else if (ExtraContextType == ExtraContextType.Tribe)
            {
                // All three steps must succeed. A wrong context type or a missing tribe id falls
                // through to the false at the end.
                if (
                    TryCastToActorsContext(context, out var actorContext)
                 && TryCastToTribeContext(context, out var tribeContext)
                 && TryGetAdditionalId(conditionDescription, ETarget.Tribe, out var tribeId))
                {
                    var extraTribe = tribeContext.GetTribe(tribeId);
                    return CheckActorAndTribeCondition(actorContext.GetActor(conditionDescription.TargetId), extraTribe, conditionDescription);
                }
            }
            // Reached for any ExtraContextType other than DoesNotExist or Tribe, and whenever a
            // Tribe-mode step fails.
            return false;
        }

        public sealed override List<VMSerializableScriptableObject> GetFulfillingTargets(PCEffectConditionalDescription effectConditionalDescription, IConditionContext context)
        {
            // The candidate actors come from the injected manager, not from the context.
            var actors = ActorsManager.GetCachedAffiliatedActorsWithActiveTribesCopy();
            // If the description has the wrong number of values, the result is an empty list and
            // no actor is tested.
            if (IsCorrectNumberOfValues(effectConditionalDescription))
            {
                if (ExtraContextType == ExtraContextType.DoesNotExist)
                     return actors.Where(actor => CheckActorCondition(actor, effectConditionalDescription)).Cast<VMSerializableScriptableObject>().ToList();
                else if (ExtraContextType == ExtraContextType.Tribe)
                {
                    // In this path only the tribe context is cast. No actor context is needed
                    // because the actors come from the manager.
                    if (TryCastToTribeContext(context, out var tribeContext)
                        && TryGetAdditionalId(effectConditionalDescription, ETarget.Tribe, out var tribeId))
                    {
                        var extraTribe = tribeContext.GetTribe(tribeId);

                        return actors.Where(actor => CheckActorAndTribeCondition(actor, extraTribe, effectConditionalDescription)).Cast<VMSerializableScriptableObject>().ToList();
                    }
                }
            }

            return new List<VMSerializableScriptableObject>();
        }

        /// <summary>
        /// Hook for the DoesNotExist mode. The base version only logs an error and returns false,
        /// so a subclass in that mode must override it.
        /// </summary>
        protected virtual bool CheckActorCondition(PCActorInstance actor, IConditionalDescription conditionalDescription)
        {
            Debug.LogError($"{nameof(PCConditionActor)}: {nameof(CheckActorAndTribeCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }

        /// <summary>
        /// Hook for the Tribe mode. It gets the actor and the tribe named by the additional id, and
        /// the base version also just logs and fails.
        /// </summary>
        protected virtual bool CheckActorAndTribeCondition(PCActorInstance leader, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            Debug.LogError($"{nameof(PCConditionActor)}: {nameof(CheckActorAndTribeCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }
    }
}
