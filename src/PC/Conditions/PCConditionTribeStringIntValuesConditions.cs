/*
 * Tribe conditions that take string ids before the operator and compare a numeric tribe value with
 * the number after it. The skill condition reads one skill's level and can autofill by shifting
 * that level. The status condition sums active-status counts over up to five status ids.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Citizens.Needs;
using UnityEngine;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionTribeHasSkill", menuName = "PC/Conditions/Tribe/HasSkill")]
    public class PCConditionTribeHasSkill : PCConditionTribeStringIntValues
    {
        public override PCCondition.ConditionAutofillModeType AutofillMode => PCCondition.ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            // Autofill stops with false and changes nothing if the context lacks tribe access, the
            // tribe lacks the skill, or the value is not an int.
            if (!TryCastToTribeContext(context, out IConditionTribeContext tribeContext))
            {
                return false;
            }
            
            PCCitizenSkillInstance skillInstance = tribeContext.GetTribe(conditionDescription.TargetId).GetSkill(conditionDescription.ValuesBeforeOperator[0]);
            if(skillInstance == null){
                return false;
            }

            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int intValue))
            {
                return false;
            }
            
            // Changes the level by the delta MissingQuantity gives for the current level, the
            // target and the operator, then returns true without re-checking.
            skillInstance.ChangeLevel(MissingQuantity(skillInstance.GetLevel(), intValue, eoperator));
            return true;
        }

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context,
            Dictionary<string, string> parameters)
        {
            base.UpdateLogParameters(conditionDescription, context, parameters);
            // Logs the localized skill name when the id resolves, and otherwise the raw id.
            CitizenManager.TryGetSkillById(conditionDescription.ValuesBeforeOperator[0], out PCCitizenSkill skill);
            if (skill == null)
            {
                parameters.Add("Skill", conditionDescription.ValuesBeforeOperator[0]);
                return;
            }
            parameters.Add("Skill", skill.Asset.GetLocalizedName());
        }

        protected override float GetValueToCompare(PCCitizenTribe tribe, string[] valuesBeforeOperator)
        {
            PCCitizenSkillInstance skillInstance = tribe.GetSkill(valuesBeforeOperator[0]);
            // A tribe without the skill reports level -1, so any threshold of 0 or more exceeds
            // it.
            return skillInstance != null ? skillInstance.GetLevel() : -1;
        }
    }
    
    [CreateAssetMenu(fileName = "ConditionTribeHasStatus", menuName = "PC/Conditions/Tribe/HasStatus")]
    public class PCConditionTribeHasStatus : PCConditionTribeStringIntValues
    {
        [Zenject.Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        
        /// <summary>
        /// Allows up to five status ids before the operator, and their counts are added together.
        /// </summary>
        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context,
            Dictionary<string, string> parameters)
        {
            base.UpdateLogParameters(conditionDescription, context, parameters);
            // All ids are joined with commas for the log.
            parameters.Add("Status", string.Join(", ", conditionDescription.ValuesBeforeOperator));
        }

        protected override float GetValueToCompare(PCCitizenTribe tribe, string[] stringValues)
        {
            int currentValue = 0;

            foreach (string id in stringValues)
            {
                var statusInstance = NeedsDataManager.GetStatusInstanceByID(id);
                if (statusInstance == null)
                {
                    Debug.LogError("Invalid status id: " + id);
                    continue;
                }

                // Tribe-wide statuses add their count of active tribe-level statuses, and the
                // others add the number of citizens with that status; one tribe-wide status plus
                // four citizens gives 5. Unknown ids are logged and add nothing.
                currentValue += statusInstance.IsTribeWide ? 
                    tribe.TribeStatusManager.GetNumberOfActiveTribeStatuses(statusInstance) :
                    tribe.TribeCitizensManager.GetTotalCitizensWithActiveStatus(id);
            }
            
            return currentValue;
        }
    }
}
