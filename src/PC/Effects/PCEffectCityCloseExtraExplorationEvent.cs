/*
 * Marks an extra repeatable event as done on every derelict that carries it. The single value is
 * looked up as an event. Each instance of each derelict building whose first derelict module has
 * that event's hub id as ExtraRepeatableEvent gets IsRepeatableEventDone set. The id itself is
 * left in ExtraRepeatableEvent.
 */
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using System.Linq;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityCloseExtraExplorationEvent", menuName = "PC/Effects/City/CloseExtraExplorationEvent")]
    public class PCEffectCityCloseExtraExplorationEvent: PCEffectCity
    {
        [Inject] PCBuildingManager BuildingManager;
        [Inject] private PCGameEventsManager EventsManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // Matching uses the hub asset's id, which is the same id the add-exploration-event
            // effect writes, rather than the raw value.
            PCGameEventInstance gameEvent = EventsManager.GetState().GetEventByID(effectDescription.Values[0]);
            if (gameEvent == null)
            {
                Debug.LogError($"There is no event with id [{effectDescription.Values[0]}]");
                return;
            }
            
            var allBuildings = BuildingManager.GetAllBuildings();
            foreach (PCBuilding building in allBuildings.Values)
            {
                if (!building.IsDerelict)
                {
                    continue;
                }

                foreach (PCBuildingInstance buildingInstance in building.BuildingInstances)
                {
                    // Only the first module is checked, which matches where the add effect stores
                    // the event.
                    PCBuildingDerelictModule derelict = buildingInstance.DerelictModulesController.DerelictModules.FirstOrDefault();
                    if (derelict != null && derelict.ExtraRepeatableEvent == gameEvent.HubAsset.Data.ID)
                    {
                        derelict.IsRepeatableEventDone = true;
                    }
                }
            }
        }
    }
}
