/*
 * Looks up the derelicts that have an event, using the comma-separated IDs given before the
 * operator. It then compares, with the text after the operator, whether any of them still has its
 * repeatable event undone. Along the way, each derelict's quest marker is refreshed with an
 * Approach marker at its structure.
 */
using System.Linq;
using UnityEngine;
using PC.Quests;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityHasDerelictWithExplorationEvent",
        menuName = "PC/Conditions/City/HasDerelictWithExplorationEvent")]
    public class PCConditionCityHasDerelictWithExplorationEvent : PCConditionCity
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            string[] ids = conditionDescription.ValuesBeforeOperator[0].Split(',');
            var buildings = BuildingManager.GetState().GetAllDerelictsWithEvent(ids);

            bool isDerelictWithEventUnvisited = false;

            foreach (var building in buildings)
            {
                // Only each derelict's first module is checked; derelicts without modules are
                // skipped and get no refresh.
                var derelict = building.DerelictModulesController.DerelictModules.FirstOrDefault();
                if (derelict == null) continue;
                if (!derelict.IsRepeatableEventDone)
                {
                    isDerelictWithEventUnvisited = true;
                }
                
                // Each derelict is refreshed with its own done state, not with the combined result
                // of the condition.
                RefreshQuestLocation(derelict.IsRepeatableEventDone, QuestManager, conditionDescription, context, building.GetStructureInstance(), PCQuestsLocationController.MarkerType.Approach);
            }
            
            return PCCondition.CompareValues(isDerelictWithEventUnvisited, conditionDescription.ValuesAfterOperator[0]);
        }
    }
}
