/*
 * Base class for conditions whose target is a tribe leader. CheckCondition casts the context to a
 * leader context and fetches the leader by TargetId. It then dispatches on ExtraContextType: with
 * no extra context it calls CheckLeaderCondition, in Tribe mode it adds the tribe from the
 * additional tribe id, and in Leader mode it adds a second leader from the additional leader id.
 * Leader mode also requires the context to implement ISubjectOfLeadersComments.
 * GetFulfillingTargets tests the leaders of the injected citizen manager's active tribes.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Comments;
using PC.Effects;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions
{
    public abstract class PCConditionLeader : PCCondition
    {
        [Inject] private PCCitizenManager CitizenManager;

        public sealed override ETarget Target => ETarget.Leader;

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            // Adds the leader's Name, not a localized name, under "Leader". It adds nothing when
            // the cast fails or the lookup tests false, and Add throws on a duplicate key.
            if (TryCastToLeaderContext(context, out var leaderContext))
            {
                if (leaderContext.GetLeader(conditionDescription.TargetId))
                    parameters.Add("Leader", leaderContext.GetLeader(conditionDescription.TargetId).Name);
            }
        }
        protected bool TryCastToLeaderContext(IConditionContext context, out IConditionLeaderContext leaderContext)
        {
            // A context that does not implement the leader interface is logged and yields false.
            leaderContext = context as IConditionLeaderContext;
            if (leaderContext == null)
            {
                Debug.LogError($"{nameof(PCConditionLeader)}.{nameof(TryCastToLeaderContext)}: leaderContext is null - cast from {context}");
                return false;
            }
            return true;
        }

        protected sealed override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (ExtraContextType == ExtraContextType.DoesNotExist)
            {
                return TryCastToLeaderContext(context, out var leaderContext)
                    && CheckLeaderCondition(leaderContext.GetLeader(conditionDescription.TargetId), conditionDescription);
            }
            else if (ExtraContextType == ExtraContextType.Tribe)
            {
                // Tribe mode needs both context casts and a tribe additional id. Any failure falls
                // through to false.
                if (
                    TryCastToLeaderContext(context, out var leaderContext)
                 && TryCastToTribeContext(context, out var tribeContext)
                 && TryGetAdditionalId(conditionDescription, ETarget.Tribe, out var tribeId))
                {
                    var tribe = tribeContext.GetTribe(tribeId);
                    return CheckLeaderAndTribeCondition(leaderContext.GetLeader(conditionDescription.TargetId), tribe, conditionDescription);
                }
            }
            else if (ExtraContextType == ExtraContextType.Leader)
            {
                // Leader mode needs no tribe context. It needs the additional leader id, and the
                // same context must also implement ISubjectOfLeadersComments, which is passed to
                // the hook.
                if (
                    TryCastToLeaderContext(context, out var leaderContext)
                 && TryGetAdditionalId(conditionDescription, ETarget.Leader, out var leaderId)
                 && context is ISubjectOfLeadersComments subjectOfLeadersComments)
                {
                    var firstLeader = leaderContext.GetLeader(leaderId);
                    // The leader from TargetId goes first, and the leader from the additional id
                    // goes second.
                    return CheckLeaderAndLeaderCondition(leaderContext.GetLeader(conditionDescription.TargetId), firstLeader, conditionDescription, subjectOfLeadersComments);
                }
            }
            // Reached when any required step fails or ExtraContextType is some other value.
            return false;
        }

        public sealed override List<VMSerializableScriptableObject> GetFulfillingTargets(PCEffectConditionalDescription effectConditionalDescription, IConditionContext context)
        {
            // Only CheckLeaderCondition is used here, whatever ExtraContextType is. The
            // value-count check runs for each leader, so a wrong count yields an empty list.
            return CitizenManager.GetActiveTribes().Select(tribe => tribe.TribeLeader)
                .Where(leader => IsCorrectNumberOfValues(effectConditionalDescription) && CheckLeaderCondition(leader, effectConditionalDescription)).Cast<VMSerializableScriptableObject>().ToList();
        }

        /// <summary>
        /// Hook for the DoesNotExist mode. The base version logs and returns false.
        /// </summary>
        protected virtual bool CheckLeaderCondition(PCCitizenLeader leader, IConditionalDescription conditionalDescription)
        {
            Debug.LogError($"{nameof(PCConditionLeader)}: {nameof(CheckLeaderCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }

        /// <summary>
        /// Hook for the Tribe mode. The base version logs and returns false.
        /// </summary>
        protected virtual bool CheckLeaderAndTribeCondition(PCCitizenLeader leader, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            Debug.LogError($"{nameof(PCConditionLeader)}: {nameof(CheckLeaderAndTribeCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }

        /// <summary>
        /// Hook for the Leader mode. It receives both leaders and the comments subject, and the
        /// base version logs and returns false.
        /// </summary>
        protected virtual bool CheckLeaderAndLeaderCondition(PCCitizenLeader leader, PCCitizenLeader secondLeader, IConditionalDescription conditionalDescription, ISubjectOfLeadersComments subjectOfLeadersComments)
        {
            Debug.LogError($"{nameof(PCConditionLeader)}: {nameof(CheckLeaderAndLeaderCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }
    }
}
