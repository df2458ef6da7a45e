/*
 * Tribe conditions that each answer a yes/no question about a named item (flag, law, need, trait),
 * given as the first value before the operator. The flag condition can also be autofilled by
 * toggling the flag. The need and trait conditions add that item to the log parameters.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Laws;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasFlag", menuName = "PC/Conditions/Tribe/HasFlag")]
    public class PCConditionTribeHasFlag : PCConditionTribeStringBoolValues
    {
        [Zenject.Inject] private IGameManager IGameManager;
        
        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Allowed;
        protected override bool GetValueToCompare(PCCitizenTribe tribe, string flag)
        {
            return IGameManager.FlagsController().HasTribeFlag(tribe, flag);
        }

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            // Already in the wanted state: satisfied when asked with the condition's own operator,
            // unsatisfied when asked with its opposite (unfulfil).
            if (CheckCondition(conditionDescription, context) == (eoperator == conditionDescription.Operator))
            {
                return true;
            }
            
            // Reaching here means the check disagreed with the wanted state, so the flag is
            // toggled below: added if absent, removed if present.
            if (context is not IConditionTribeContext tribeContext)
            {
                return false;
            }
            
            PCCitizenTribe tribe = tribeContext.GetTribe(conditionDescription.TargetId);
            string flag = conditionDescription.ValuesBeforeOperator[0];
            
            if (!IGameManager.FlagsController().HasTribeFlag(tribe, flag))
            {
                IGameManager.FlagsController().AddTribeFlag(tribe, flag);
            }
            else
            {
                IGameManager.FlagsController().RemoveTribeFlag(tribe, flag);
            }

            // Returns true without a second check once the toggle is done; a context without tribe
            // access has already returned false.
            return true;
        }
    }
    
    [CreateAssetMenu(fileName = "ConditionTribeHasLaw", menuName = "PC/Conditions/Tribe/HasLaw")]
    public class PCConditionTribeHasLaw : PCConditionTribeStringBoolValues
    {
        /// <summary>
        /// Injected; the laws-by-id map is read from its current state on every check.
        /// </summary>
        [Zenject.Inject] private PCLawManager LawManager;
        
        protected override bool GetValueToCompare(PCCitizenTribe tribe, string lawId)
        {
            var lawsById = LawManager.GetState().LawsById;
            // All three must hold: the id is known, the law is established, and this tribe is
            // among its selected tribes. An unknown id gives false.
            return lawsById.TryGetValue(lawId, out PCLaw law) &&
                   law.Established &&
                   law.SelectedTribes.Contains(tribe);
        }
    }

    [CreateAssetMenu(fileName = "ConditionTribeHasNeed", menuName = "PC/Conditions/Tribe/HasNeed")]
    public class PCConditionTribeHasNeed : PCConditionTribeStringBoolValues
    {
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context,
            Dictionary<string, string> parameters)
        {
            base.UpdateLogParameters(conditionDescription, context, parameters);
            // Adds the need id as written in the condition, not a localized name.
            parameters.Add("Need", conditionDescription.ValuesBeforeOperator[0]);
        }

        protected override bool GetValueToCompare(PCCitizenTribe tribe, string needId)
        {
            return tribe.DoCitizensHaveUnlockedNeed(needId);
        }
    }
    [CreateAssetMenu(fileName = "ConditionTribeHasTrait", menuName = "PC/Conditions/Tribe/HasTrait")]
    public class PCConditionTribeHasTrait : PCConditionTribeStringBoolValues
    {
        [Zenject.Inject] private Traits.PCTraitsManager TraitsManager;
        
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context,
            Dictionary<string, string> parameters)
        {
            base.UpdateLogParameters(conditionDescription, context, parameters);
            // Adds the trait id as written in the condition.
            parameters.Add("Need", conditionDescription.ValuesBeforeOperator[0]);
        }

        protected override bool GetValueToCompare(PCCitizenTribe tribe, string traitID)
        {
            if (!TraitsManager.TryGetTraitById(traitID, out Traits.PCTrait trait))
            {
                // An unknown trait id is logged as an error and evaluates to false instead of
                // throwing.
                Debug.LogError("There is no defined trait with ID: " + traitID);
                return false;
            }
            // Compares each of the tribe's own traits with the resolved trait using ==.
            return tribe.GetOwnTraits().Any(t => t.Trait == trait);
        }
    }
}
