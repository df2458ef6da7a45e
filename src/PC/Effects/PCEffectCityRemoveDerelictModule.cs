/*
 * Removes one matching module from a derelict building. The values are a building id, a module id
 * and a minimal distance. The building asset must exist and be derelict; the chosen instance is
 * the one closest to the warehouse that still has an eligible module.
 */
using System.Linq;
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityRemoveDerelictModule", menuName = "PC/Effects/City/RemoveDerelictModule")]
    public class PCEffectCityRemoveDerelictModule : PCEffectCity
    {
        [Inject] private PCBuildingManager BuildingManager;

        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            if (!int.TryParse(effectDescription.Values[2], out int minimalDistance))
            {
                Debug.LogError("Minimal distance is incorrect format");
                return;
            }

            // A target that is not derelict ends the effect before any instance is searched.
            if (!TryGetBuilding(BuildingManager, effectDescription.Values[0], out PCBuilding targetBuilding) || !targetBuilding.IsDerelict)
            {
                return;
            }

            PCBuildingInstance instance =
                GetBuildingClosestToWarehouse(BuildingManager, effectDescription.Values[0], minimalDistance,
                    buildingInstance => GetModule(buildingInstance, effectDescription) != null);
            if (!instance)
            {
                return;
            }

            instance.DerelictModulesController.RemoveModule(GetModule(instance, effectDescription));
        }

        /// <summary>
        /// A module is eligible when its id matches the second value, it is not Scavenged and no
        /// request is using it. The instance search and the removal use this same test, so the
        /// module removed is the first eligible one.
        /// </summary>
        private PCBuildingDerelictModule GetModule(PCBuildingInstance buildingInstance, PCEffectDescription effectDescription)
        {
            return buildingInstance.DerelictModulesController.DerelictModules.FirstOrDefault(m =>
                m.DataInstance.Asset.Data.ID == effectDescription.Values[1] && m.CurrentState != PCBuildingDerelictModule.State.Scavenged && !m.IsUsedByRequest);
        }
    }
}
