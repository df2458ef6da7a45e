/*
 * Succeeds when at least one active tribe has a level in the named skill that passes the
 * comparison with the number after the operator.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasTribeWithSkill", menuName = "PC/Conditions/City/HasTribeWithSkill")]
    public class PCConditionCityHasTribeWithSkill : PCConditionCity
    {
        [Inject]
        private PCCitizenManager CitizenManager = null;
        /// <summary>
        /// The skill id goes before the operator, and the level goes after it.
        /// </summary>
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            var tribes = CitizenManager.GetActiveTribes();
            bool hasTribeWithRequiredSkillLevel = tribes.Any(tribe =>
            {
                PCCitizenSkillInstance tribeSkillInstance = tribe.GetSkill(conditionDescription.ValuesBeforeOperator[0]);

                // A tribe without the skill is treated as level 0, so a comparison that 0
                // satisfies can pass for a tribe lacking the skill.
                var tribeSkillLevel = tribeSkillInstance != null ? tribeSkillInstance.GetLevel() : 0;
                // int.Parse runs once per tribe tested and throws on non-integer text. With no
                // active tribes, Any returns false without parsing anything.
                return CompareValues(tribeSkillLevel, int.Parse(conditionDescription.ValuesAfterOperator[0]), conditionDescription, context);
            });

            return hasTribeWithRequiredSkillLevel;
        }

        /// <summary>
        /// Logs the raw skill id under "Skill", not a localized name.
        /// </summary>
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            parameters.Add("Skill", conditionDescription.ValuesBeforeOperator[0]);
        }
    }
}
