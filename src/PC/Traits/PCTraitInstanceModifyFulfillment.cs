/*
 * Applies fulfillment modifiers to tribes, pairing each target ID with the float value at the same
 * index. It runs for every affected tribe or for one tribe, then asks the need data manager state
 * to refresh its fulfillment modificators.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Traits
{
    public class PCTraitInstanceModifyFulfillment : PCTraitInstanceModifyTribeFeature
    {
        protected override bool CanBeActivated()
        {
            if (ConditionsTargetClusters)
            {
                return false;
            }
            return base.CanBeActivated();
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((tribe) =>
            {
                ModifyTribeFulfillment(activate, tribe);
            });
            // Refreshed once after all tribes change, not once per tribe.
            CitizenManager.NeedDataManager.GetState().RefreshFulfillmentModificators();
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            ModifyTribeFulfillment(activate, tribe);
            CitizenManager.NeedDataManager.GetState().RefreshFulfillmentModificators();
        }
        private void ModifyTribeFulfillment(bool activate, PCCitizenTribe tribe)
        {
            var manager = tribe.TribeTraitsManager;
            var index = 0;
            foreach (var id in TargetIDs)
            {
                // Negative values are logged and skipped, but the index still advances. So values
                // [0.5, -1, 2] apply 0.5 to the first ID and 2 to the third.
                if (FloatValues[index] < 0)
                {
                    Debug.LogWarning($"[{Name}]: The use of a negative number as a modifier is not allowed in this trait type [{FunctionalType}]");
                    index++;
                    continue;
                }
                manager.ModifyFulfillment(activate, id, FloatValues[index]);
                index++;
            }
        }
        /// <summary>
        /// Cluster conditions never activate this trait, so citizens are never changed here.
        /// </summary>
        public override bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
            => false;
    }
}
