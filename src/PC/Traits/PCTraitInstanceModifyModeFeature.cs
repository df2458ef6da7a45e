/*
 * Serves as the base for traits that act on building modes. Initialize runs the base setup, then
 * fills AffectedModes from the target IDs only when it is still empty, and then calls the
 * OnInitialize hook for subclasses. TraitAction registers or unregisters this trait with each
 * mode's traits manager.
 */
using System.Collections.Generic;
using PC.Buildings;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
    public abstract class PCTraitInstanceModifyModeFeature : PCTraitInstance
    {
        [SerializeField]
        protected List<PCBuildingModeInstance> AffectedModes = new();
        [Inject]
        private PCBuildingModesManager BuildingModesManager;

        public List<PCBuildingModeInstance> GetAffectedModes()
            => AffectedModes;

        public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
        {
            base.Initialize(trait, activatorType, activatorID);
            if (AffectedModes.IsNullOrEmpty())
            {
                foreach (var id in TargetIDs)
                {
                    // Null IDs and IDs with no registered mode are skipped, so AffectedModes can
                    // hold fewer entries than TargetIDs.
                    if (id == null || !BuildingModesManager.GetState().BuildingModesByID.TryGetValue(id, out var mode))
                    {
                        continue;
                    }
                    // Modes without a traits manager are kept only for the add and remove mode
                    // traits, which toggle perk locks instead.
                    if (mode.ModeTraitsManager != null || this is PCTraitInstanceAddMode or PCTraitInstanceRemoveMode)
                    {
                        AffectedModes.Add(mode);
                    }
                }
            }
            OnInitialize();
        }

        protected virtual void OnInitialize() { }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            // Modes added by the add and remove traits may have no traits manager; those are
            // skipped here.
            AffectedModes.ForEach((mode) => { if (mode.ModeTraitsManager != null) { mode.ModeTraitsManager.UpdateAffectingTraits(this, activate); } });
        }
        /// <summary>
        /// Only community-scale traits with no cluster or tribe conditions can activate; the base
        /// check is not called.
        /// </summary>
        protected override bool CanBeActivated()
        {
            if (ConditionsTargetClusters || ConditionsTargetTribes)
            {
                return false;
            }
            return TraitScale == PCDataTraitsTuple.EScale.Community;
        }
    }
}
