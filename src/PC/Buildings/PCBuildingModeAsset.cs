/*
 * Wraps one row of building-mode data and derives yes/no flags from it. The instance class and the
 * trait setup read these flags to decide what a mode does and needs. The icon getter prefers a
 * sprite supplied by a mod over the serialized one.
 */
using UnityEngine;

namespace PC.Buildings
{
    public class PCBuildingModeAsset : IXRANEX.VMAsset<PCDataBuildingsModesTuple>
    {
        [SerializeField] private Sprite Icon { set; get; }

        public Sprite GetIcon
        {
            get
            {
                // A sprite registered by a mod under the mode's data ID takes precedence; the
                // serialized Icon is only the fallback.
                if (!Mods.PCModsManager.TryGetSprite(Data.ID, out var icon))
                {
                    return Icon;
                }

                return icon;
            }
        }
        public bool HaveRange => Data.FunctionRange > 0;

        /// <summary>
        /// A negative Energy value marks a mode that consumes energy, so zero or positive counts as
        /// not using energy.
        /// </summary>
        public bool IsUsingEnergy => Data.Energy < 0;

        /// <summary>
        /// Most Modes have Deposits, but not all of them, so we need to check.
        /// </summary>
        public bool HasAnyFunctionDeposit => Data.FunctionDepositList.Length > 0;

        /// <summary>
        /// Every function type except these three may have its unskilled work slots modified by
        /// traits.
        /// </summary>
        public bool CanHaveModifiedUnskilledWorkSlots => Data.FunctionType != PCDataBuildingsModesTuple.EFunctionType.Scavenging &&
                                                         Data.FunctionType != PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp &&
                                                         Data.FunctionType != PCDataBuildingsModesTuple.EFunctionType.Immigration;

        /// <summary>
        /// Access points and ranged modes get a trait manager even with no workforce slots. Other
        /// modes need at least one slot plus one of three flags. Example: a Production mode with
        /// resources but 0 slots and range 0 returns false.
        /// </summary>
        public bool ShouldHaveModeTraitsManager()
        {
            if (Data.FunctionType == PCDataBuildingsModesTuple.EFunctionType.AccessPoint)
                return true;

            if (HaveRange) // mode has range
                return true;

            //Only relevant if the building has any slots
            if (Data.FunctionWorkforceSlots <= 0)
                return false;

            return CanHaveModifiedUnskilledWorkSlots || IsResourceProductionMode || IsUsingMaterials;
        }
        
        public bool IsResourceProductionMode => !Data.FunctionResourcesList.IsNullOrEmpty() && (Data.FunctionType == PCDataBuildingsModesTuple.EFunctionType.Production || Data.FunctionType == PCDataBuildingsModesTuple.EFunctionType.ProductionRange);

        /// <summary>
        /// This is a subset of IsResourceProductionMode: a ProductionRange mode produces resources
        /// but does not count as using materials.
        /// </summary>
        public bool IsUsingMaterials => !Data.FunctionResourcesList.IsNullOrEmpty() && Data.FunctionType == PCDataBuildingsModesTuple.EFunctionType.Production;
    }
}
