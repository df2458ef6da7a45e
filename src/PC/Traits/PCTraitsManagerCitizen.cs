/*
 * Routes trait effects to one citizen. Each override lets the base handler update its own state
 * first, then pushes the result into the citizen's statuses, path, needs or health need.
 * Tribe-wide statuses go no further than the base call; personal ones are tracked in
 * GrantStatuses, so a status leaves the citizen only when no other grant with the same id is left.
 * Resource consumption chances are kept per need id and have trait data added or removed as traits
 * toggle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PC.Citizens;
using PC.Citizens.Needs;
using IXRANEX;

namespace PC.Traits 
{
    public class PCTraitsManagerCitizen : PCTraitsCitizenTribeEffectHandler
    {
        [SerializeField]
        protected PCCitizen Citizen;
        
        public void Initialize(PCCitizen citizen) {
            this.Citizen = citizen;
        }

        public override void RefreshGrantStatuses(PCCitizenStatusInstance statusInstance, bool activate, PCTraitInstance traitInstance) {
            base.RefreshGrantStatuses(statusInstance, activate, traitInstance);
            
            if (statusInstance.IsTribeWide) {
                return;
            }
            
            if (activate) {
                this.GrantStatuses.Add(statusInstance);
                
                // Without a citizen only the grant bookkeeping changes; the status is not applied.
                if (this.Citizen) {
                    this.Citizen.AddStatus(statusInstance.GetId(), -1, true);
                }
            } else {
                // Deactivating a status that was never granted here is ignored.
                if (!this.GrantStatuses.Contains(statusInstance)) {
                    return;
                }
                
                this.GrantStatuses.Remove(statusInstance);

                // Two traits may grant the same status id. For example, if traits A and B both
                // grant it, deactivating A leaves B's entry, HasGrantStatusWithId stays true and
                // the citizen keeps the status until B is deactivated too.
                if (this.Citizen && !this.HasGrantStatusWithId(statusInstance.GetId())) {
                    this.Citizen.RemoveStatus(statusInstance.GetId());
                }
            }
        }

        public override void ModifyLogisticPointsOnTerrain(Dictionary<PCTileDefinitionInstance, float> modifiers, bool activate) {
            // Terrain modifiers are merged into the citizen's position manager, then the path is
            // recomputed so the new terrain costs are used.
            this.AccumulateTerrainModifiers(modifiers, this.Citizen.PositionManager.Modifiers.TerrainModifiers, activate);
            this.Citizen.PositionManager.RecalculatePath();
        }

        public override void ModifyNeedValueChange(bool activate, string needId, int value) {
            base.ModifyNeedValueChange(activate, needId, value);
            
            // Need ids the citizen does not have are skipped.
            if (this.Citizen.NeedManager.TryGetNeedInstanceByID(needId, out PCCitizenNeedInstance needInstance)) {
                needInstance.RecalculateNeedValueChange();
            }
        }

        public override void ChangeDiseaseProgressRateModificator(int value, bool activate) {
            base.ChangeDiseaseProgressRateModificator(value, activate);
            PCCitizenNeedInstance healthNeed = this.Citizen.NeedManager.GetHealthNeed();
            // The health need is refreshed only if the citizen has one.
            if (healthNeed) {
                healthNeed.RefreshAffectedNeeds();
            }
        }

        public void AccumulateResourceConsumption(Dictionary<string, PCCitizenResourcesConsumptionChanceData> sourceDataByNeedId, bool activation) {
            foreach (KeyValuePair<string, PCCitizenResourcesConsumptionChanceData> need in sourceDataByNeedId) {
                if (activation) {
                    // A need id seen for the first time gets a new data object from the factory
                    // before the trait's data is added to it.
                    if (!this.ResourceConsumptionChanceByNeedID.ContainsKey(need.Key)) {
                        this.ResourceConsumptionChanceByNeedID.Add(need.Key, this.GenericFactory.Create<PCCitizenResourcesConsumptionChanceData>(this));
                    }
                    this.ResourceConsumptionChanceByNeedID[need.Key]
                        .Add(need.Value);
                } else if (this.ResourceConsumptionChanceByNeedID.ContainsKey(need.Key)) {
                    this.ResourceConsumptionChanceByNeedID[need.Key]
                        .Remove(need.Value);
                }
            }
            
        }
    }
}
