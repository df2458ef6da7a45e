/*
 * Compares how many citizens hold any of the listed statuses with a fraction of all citizens. The
 * holder count comes from PCConditionCityHasStatus.GetNumberOfCitizensWithStatus, which sums over
 * active tribes. The base for the fraction is every citizen returned by GetAllCitizens. The icon
 * and log methods mirror the plain status condition.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens.Needs;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasStatusPercentage", menuName = "PC/Conditions/City/HasStatusPercentage")]
    public class PCConditionCityHasStatusPercentage : PCConditionCity
    {
        [Inject]
        private PC.Citizens.PCCitizenManager CitizenManager = null;
        
        [Inject]
        private PC.Citizens.Needs.PCCitizenNeedsDataManager NeedsDataManager = null;

        /// <summary>
        /// One to five status ids go before the operator, and a single fraction goes after it.
        /// </summary>
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        
        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // A value that does not parse as a float fails the check.
            if (!PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out var percentage))
                return false;

            // The value is applied as a fraction, and the int cast rounds the target down. With 25
            // citizens, 0.3 gives 7.5, which truncates to 7.
            var numOfCitizens = (int)(CitizenManager.GetAllCitizens().Count() * percentage);
            var numOfCitizensWithStatus = PCConditionCityHasStatus.GetNumberOfCitizensWithStatus(conditionDescription, context, CitizenManager, NeedsDataManager);
            return CompareValues(numOfCitizensWithStatus, numOfCitizens, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        /// <summary>
        /// Returns the raw holder count, not a percentage.
        /// </summary>
        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return PCConditionCityHasStatus.GetNumberOfCitizensWithStatus(conditionDescription, context, CitizenManager, NeedsDataManager);
        }

        /// <summary>
        /// Only the first listed status supplies the icon.
        /// </summary>
        public override Sprite GetConditionIcon(PCConditionDescription conditionDescription)
        {
            string statusId = conditionDescription.ValuesBeforeOperator[0];
            PCCitizenStatusInstance status = NeedsDataManager.GetStatusInstanceByID(statusId);

            return status.Asset.GetIcon;
        }

        /// <summary>
        /// Adds the localized names of resolvable ids under "Status", joined by commas. Ids that do
        /// not resolve are logged and skipped, and Dictionary.Add throws if the key already exists.
        /// </summary>
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            var statusesNames = new List<string>();

            foreach (string statusId in conditionDescription.ValuesBeforeOperator)
            {
                var status = CitizenManager.NeedDataManager.GetStatusInstanceByID(statusId);

                if (status == null)
                {
                    Debug.LogError($"{nameof(PCConditionCityHasStatus)}.{nameof(UpdateLogParameters)}: Could not find required status : {statusId}");
                    continue;
                }

                statusesNames.Add(status.LocalizedName);
            }

            if (!statusesNames.IsNullOrEmpty())
            {
                parameters.Add("Status", string.Join(", ", statusesNames));
            }
        }
    }
}
