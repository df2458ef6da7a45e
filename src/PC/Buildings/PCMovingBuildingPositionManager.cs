/*
 * Sets up position handling for a moving building: it passes the command type, the allowed terrain
 * and a perception value from defaults to the base Initialize, and marks paths as used by a
 * scavenger camp. Two tech tree perks shape it: the water perk adds deep water to the allowed
 * terrain, and the speed perk halves the global path modifier. A perk that is still locked at
 * Initialize gets a one-shot handler, which applies the perk's effect on unlock and then
 * unsubscribes itself. OnDestroy detaches both handlers when the tech tree state is available.
 */
using PC.Positions;
using PC.TechTree;
using UnityEngine;
using Zenject;

namespace PC.Buildings
{
    public class PCMovingBuildingPositionManager : PCAbstractPositionManager
    {
        /// <summary>
        /// Factor applied to Modifiers.GlobalModifier once the speed perk is unlocked, e.g. 1.0
        /// becomes 0.5.
        /// </summary>
        private const float CampSpeedPerkMultiplier = 0.5f;
        
        [Inject] private PCDefaults Defaults;
        [Inject] private IGameManager GameManager;
        [Inject] private PCTechTreeManager TechTreeManager;

        [field: SerializeField]
        public PCMovingBuildingInstance MovingBuildingInstance { get; private set; }

        public void Initialize(PCMovingBuildingInstance movingBuildingInstance)
        {
            MovingBuildingInstance = movingBuildingInstance;
            
            var tree = TechTreeManager.GetState().ScavnegerCampWaterPerk;
            if (tree.IsLocked())
            {
                // Removing first keeps a repeated Initialize from stacking handlers.
                tree.OnPerkUnlocked -= OnWaterPerkUnlocked;
                tree.OnPerkUnlocked += OnWaterPerkUnlocked;
            }
            Initialize<PCMovingBuildingPositionChangeCommand>(GetAllowedTerrain(!tree.IsLocked()),
                Defaults.Data.MovingBuildingPerception);
            Modifiers.PathUser = PCPathFindingDataModifiers.EPathUser.ScavengerCamp;

            var perk = TechTreeManager.GetState().ScavnegerCampSpeedPerk;
            if (perk.IsLocked())
            {
                perk.OnPerkUnlocked -= OnCampSpeedPerkUnlocked;
                perk.OnPerkUnlocked += OnCampSpeedPerkUnlocked;
                // With the perk locked, the modifier waits for the unlock handler instead of being
                // applied now.
                return;
            }
            SetCampSpeedPerkModifier();
        }

        private PCDataTilesTuple.EType GetAllowedTerrain(bool includeDeepWater)
        {
            // Shallow water and available ground are always allowed; passing true gives
            // ShallowWater | AvailableGround | DeepWater.
            var allowed = PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.AvailableGround;
            if (includeDeepWater)
            {
                allowed |= PCDataTilesTuple.EType.DeepWater;
            }
            return allowed;
        }

        private void OnWaterPerkUnlocked(PCTechTreePerk perk)
        {
            perk.OnPerkUnlocked -= OnWaterPerkUnlocked;
            SetAllowedTerrain(GetAllowedTerrain(true));
        }

        private void OnCampSpeedPerkUnlocked(PCTechTreePerk perk)
        {
            perk.OnPerkUnlocked -= OnCampSpeedPerkUnlocked;
            SetCampSpeedPerkModifier();
        }

        private void SetCampSpeedPerkModifier()
        {
            Modifiers.GlobalModifier *= CampSpeedPerkMultiplier;
        }

        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this) && TechTreeManager && TechTreeManager.GetState())
            {
                TechTreeManager.GetState().ScavnegerCampWaterPerk.OnPerkUnlocked -= OnWaterPerkUnlocked;
                TechTreeManager.GetState().ScavnegerCampSpeedPerk.OnPerkUnlocked -= OnCampSpeedPerkUnlocked;
            }
            base.OnDestroy();
        }
    }
}
