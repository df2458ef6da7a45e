/*
 * Starting camp function built on the scavenger camp. After the game's late initialization, it
 * places every existing citizen it can into its primary workforce and hands the rest to its
 * travelers holder. In the prologue, it then moves the building eight tiles along the world z axis
 * by creating a new structure there and moving into it.
 */
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Encampment is initial spawn versions of Cabin just for narrative reasons.
    /// </summary>
    public class PCBuildingFunctionEncampment : PCBuildingFunctionScavengerCamp
    {
        [Inject] private PCWorldObjectController WorldObjectController;
        [Inject] private PCTerrainGridController TerrainGridController;

        [Inject] private PCDefaults Defaults;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Deferred to late initialization, when the citizen manager's citizen list can be
            // read, and unregistered on first call so it runs once.
            GameManager.AddOnGameLateInitializedListener(LateInitialize);
        }

        private void LateInitialize()
        {
            GameManager.RemoveOnGameLateInitializedListener(LateInitialize);
            AddStartingCitizens();

            if (Defaults.IsPrologue)
            {
                IntroRelocation();
            }
        }

        private void AddStartingCitizens()
        {
            // Copies the citizen list so removals here do not touch the manager's state. Citizens
            // are tried in order, and the loop stops at the first one the workforce rejects, so
            // every citizen from that point on becomes a traveler.
            LinkedList<PCCitizen> citizensToFit = new LinkedList<PCCitizen>(CitizenManager.GetState().Citizens);
            while (citizensToFit.Count > 0 && BuildingInstance.GetPrimaryWorkforce().TryToAddWorker(citizensToFit.First.Value))
            {
                citizensToFit.RemoveFirst();
            }

            TravelersHolderModule.AddTravelers(citizensToFit, false);
        }

        public void IntroRelocation()
        {
            var movingBuilding = GenericFactory.Create<PCMovingBuildingInstance>();
            movingBuilding.Initialize(BuildingInstance);

            Vector3 currentEncampPos = BuildingInstance.VisualPosition;
            // Offset of 8 tiles along z, scaled by tile size in world units. y is zeroed so the
            // target keeps the camp's height.
            var direction = new Vector3(0, 0, 8) * TerrainGridController.UnitsPerTile;
            direction.y = 0;
            var targetPos = currentEncampPos + direction;

            // The new structure is created with the moving-building record attached, and the move
            // is then started toward it.
            var cabin = WorldObjectController.CreateNewStructureAtPosition(BuildingInstance.Building, targetPos, relatedMovingBuilding: movingBuilding);
            movingBuilding.Move(cabin);
        }
    }
}
