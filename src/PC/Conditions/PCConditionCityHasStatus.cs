/*
 * Checks how many times the listed citizen statuses are active across the city's tribes, and can
 * add or remove statuses to reach a target. GetNumberOfCitizensWithStatus does the counting for
 * CheckCondition and GetConditionCurrentValue. It is public static so the percentage condition can
 * reuse it. TryFullfillCondition counts the first status only, asks MissingQuantity for the signed
 * gap to the target, then changes statuses until the gap reaches zero. Every method branches on
 * IsTribeWide: tribe-wide statuses live on each tribe's TribeStatusManager, and all others live on
 * individual citizens.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using Rewired;
using UnityEngine.Serialization;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Created as an asset from the editor menu. Its two managers are filled by Zenject injection,
    /// so they are null until the asset has been injected.
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityHasStatus", menuName = "PC/Conditions/City/HasStatus")]
    public class PCConditionCityHasStatus : PCConditionCity
    {
        /// <summary>
        /// Provides the active tribe list used for counting and the full tribe list walked when
        /// statuses are changed.
        /// </summary>
        [Inject]
        private PCCitizenManager CitizenManager = null;

        /// <summary>
        /// Resolves status ids to status instances, which carry the IsTribeWide flag and the icon
        /// asset.
        /// </summary>
        [Inject]
        private PCCitizenNeedsDataManager NeedsDataManager = null;
        /// <summary>
        /// Between one and five status ids go before the operator, and exactly one count goes after
        /// it.
        /// </summary>
        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;
        
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;
        
        /// <summary>
        /// Only ValuesBeforeOperator[0] is used here, even when more ids are listed. A count that
        /// does not parse returns false before anything is changed.
        /// </summary>
        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int requiredCount))
                return false;
            
            IReadOnlyList<PCCitizenTribe> tribes = CitizenManager.GetActiveTribes();
            
            string statusId = conditionDescription.ValuesBeforeOperator[0];
            PCCitizenStatusInstance status = NeedsDataManager.GetStatusInstanceByID(statusId);

            // For a single id this is the same count GetNumberOfCitizensWithStatus produces. A
            // tribe-wide status counts once per active instance on each tribe, and any other
            // status counts once per citizen who has it.
            int currentCount =
                status.IsTribeWide ?
                tribes.Sum(tribe => tribe.TribeStatusManager.GetNumberOfActiveTribeStatuses(status)) :
                tribes.Sum(tribe => tribe.TribeCitizensManager.GetTotalCitizensWithActiveStatus(statusId));
            
            // The loops below treat a positive result as statuses still to add and a negative one
            // as statuses to remove.
            int missingValuesCount = MissingQuantity(currentCount, requiredCount, eoperator);

            if (missingValuesCount == 0)
            {
                return true;
            }

            // Only when the status id equals this literal is the citizen's health need set to 0
            // before the status is removed.
            bool isHealthyStatus = statusId == "Disease_1";
            
            // Changes walk the list from GetTribes, not the GetActiveTribes list used for
            // counting. If that list is empty nothing changes, and the method returns false.
            foreach (PCCitizenTribe tribe in CitizenManager.GetTribes())
            {
                if (status.IsTribeWide)
                {
                    if (missingValuesCount > 0)
                    {
                        // Every missing instance goes to the first tribe visited. With a gap of 3,
                        // that tribe gets three AddTribeStatus calls, the gap hits zero, and the
                        // outer loop stops.
                        for (int i = missingValuesCount; i > 0; i--)
                        {
                            tribe.TribeStatusManager.AddTribeStatus(status.GetId(), -1,  null, null);
                            missingValuesCount--;
                        }
                    }
                    else
                    {
                        // Removes at most the instances this tribe holds, then moves on while the
                        // gap is still negative. A gap of -4 with 3 instances here and 2 on the
                        // next tribe removes 3, then 1.
                        for (int i = tribe.TribeStatusManager.GetNumberOfActiveTribeStatuses(status); i > 0; i--)
                        {
                            tribe.TribeStatusManager.RemoveTribeStatus(status.GetId(), null);
                            missingValuesCount++;
                            
                            if (missingValuesCount == 0)
                                break;
                        }
                    }
                }
                else
                {
                    foreach (PCCitizen citizen in tribe.Citizens)
                    {
                        // Each citizen gains or loses the status at most once, so changes are
                        // spread one per citizen in list order. A gap of -2 with three holders
                        // removes it from the first two.
                        if (missingValuesCount > 0 && !citizen.HasStatus(statusId))
                        {
                            citizen.AddStatus(statusId);
                            missingValuesCount--;
                        }
                        else if (missingValuesCount < 0 && citizen.HasStatus(statusId))
                        {
                            if (isHealthyStatus)
                            {
                                citizen.SetNeed(citizen.NeedManager.GetHealthNeed().Data.ID, 0);
                            }

                            citizen.RemoveStatus(statusId);
                            missingValuesCount++;
                        }

                        if (missingValuesCount == 0)
                            break;
                    }
                }

                if (missingValuesCount == 0)
                    break;
            }
            
            // Reports success only when the changes above brought the missing count down to zero.
            return missingValuesCount == 0;
        }
        
        /// <summary>
        /// Compares the summed count for all listed ids with the parsed target, passing Undefined
        /// as the operator argument. A non-integer target fails the check.
        /// </summary>
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var countOfCitizens))
                return false;

            int numOfCitizens = GetNumberOfCitizensWithStatus(conditionDescription, context, CitizenManager, NeedsDataManager);

            return CompareValues(numOfCitizens, countOfCitizens, conditionDescription, context, PCCondition.EOperator.Undefined);
        }

        /// <summary>
        /// Returns the same sum that CheckCondition compares, covering every listed id.
        /// </summary>
        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return GetNumberOfCitizensWithStatus(conditionDescription, context, CitizenManager, NeedsDataManager);
        }

        /// <summary>
        /// Sums over every listed id, so a citizen holding two listed statuses counts twice. For
        /// example, a tribe-wide id active once in each of two tribes plus a per-citizen id held by
        /// four citizens gives 2 + 4 = 6. Ids that do not resolve are logged and add nothing.
        /// </summary>
        public static int GetNumberOfCitizensWithStatus(PCConditionDescription conditionDescription, IConditionContext context, 
            PCCitizenManager citizenManager, PCCitizenNeedsDataManager needsDataManager)
        {
            IReadOnlyList<PCCitizenTribe> tribes = citizenManager.GetActiveTribes();

            int numOfCitizens = 0;

            foreach (string statusId in conditionDescription.ValuesBeforeOperator)
            {
                PCCitizenStatusInstance status = needsDataManager.GetStatusInstanceByID(statusId);
                if (status == null)
                {
                    Debug.LogError($"{nameof(PCConditionCityHasStatus)}: There is no status with ID: {statusId}.");
                    continue;
                }

                numOfCitizens += 
                    status.IsTribeWide ?
                    tribes.Sum(tribe => tribe.TribeStatusManager.GetNumberOfActiveTribeStatuses(status)) :
                    tribes.Sum(tribe => tribe.TribeCitizensManager.GetTotalCitizensWithActiveStatus(statusId));
            }

            return numOfCitizens;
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
        /// Stores the localized names of ids that resolve under "Status", joined by commas. Nothing
        /// is added when none resolve. Dictionary.Add throws if that key is already present.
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
