/*
 * Counts buildings of one or more types in a cluster and compares the total with an integer
 * target. It also refreshes the quest's build marker location from the outcome. An unparsable
 * target or any unknown building ID gives false.
 */
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionClusterHasBuilding", menuName = "PC/Conditions/Cluster/HasBuilding", order = 0)]
    public class PCConditionClusterHasBuilding : PCConditionCluster
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        /// <summary>
        /// Allows one to five building IDs before the operator, and their counts are added
        /// together.
        /// </summary>
        protected override int MaxAllowedNumberOfValuesBeforeOperator => 5;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckClusterCondition(PCCluster cluster, IConditionalDescription conditionalDescription, IConditionClusterContext context)
        {
            if (!TryParseToInt(conditionalDescription.ValuesAfterOperator[0], out int targetValue)) return false;
            
            int buildingCount = 0;
            // Sums per-type counts. For example, IDs with 2 and 1 instances in the cluster give 3.
            // A single unknown ID returns false immediately, without updating the quest location.
            foreach (string buildingId in conditionalDescription.ValuesBeforeOperator)
            {
                if (!BuildingManager.TryGetBuilding(buildingId, out PCBuilding building))
                {
                    Debug.LogError($"Could not find building with Id: {buildingId}");
                    return false;
                }

                buildingCount += cluster.ClusterBuildingManager.GetBuildingCount(building);
            }

            bool conditionResult = CompareValues(buildingCount, targetValue, conditionalDescription as PCConditionDescription, context);
            // The quest location refresh uses the comparison result and the Build marker type.
            RefreshQuestLocation(conditionResult, QuestManager, conditionalDescription as PCConditionDescription, context, cluster, Quests.PCQuestsLocationController.MarkerType.Build);
            
            return conditionResult;
        }
    }
}
