/*
 * Runs a building function that sends out expeditions. Initialize finds the expedition building
 * archetype, creates one expedition slot for each unit of the root function's capacity, and works
 * out how many rations an expedition may carry. On activation the handler is added to the building
 * manager's created-structures state, and it is removed again on deactivation. Expeditions are
 * started in the first free slot or in a chosen one.
 */
using System.Collections.Generic;
using Zenject;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionModuleExpeditionHandler : PCBuildingFunctionModuleAbstract
    {
        [field: SerializeField] public PCBuilding ExpeditionBuildingArchetype { get; private set; }

        public PCResourceStructureInstanceManager ResourceStructureInstanceManager
        {
            get { return RootFunction.BuildingInstance.GetStructureInstance().StructureResourceManager; }
        }

        [Inject] private PCDefaults Defaults;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCResourceManager ResourceManager;

        public int MinCitizensInExpedition => Defaults.Data.SCMinimumExpeditors;
        /// <summary>
        /// Taken from the workforce slots of the scavenger-camp function on the expedition
        /// archetype.
        /// </summary>
        public int MaxCitizensInExpedition => ExpeditionBuildingArchetype
            .GetFunctionByType(PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp).RelatedBuildingMode.Asset.Data
            .FunctionWorkforceSlots;

        [field: SerializeField] public int MaxRations { get; private set; }
        [SerializeField] List<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot> _ExpeditionSlots;
        public IReadOnlyCollection<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot> ExpeditionSlots => _ExpeditionSlots;

        #region Initialization

        public override void Initialize(PCBuildingFunctionAbstract rootFunction)
        {
            base.Initialize(rootFunction);


            // If the lookup fails, the error is logged and the archetype stays unset.
            if (BuildingManager.TryGetBuilding(BuildingManager.ScavengerCamp.Data.ID, out PCBuilding expeditionBuilding))
                ExpeditionBuildingArchetype = expeditionBuilding;
            else
                Debug.LogError("Expedition building not defined in Building Manager!");

            _ExpeditionSlots = new List<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot>();
            // The slot count is fixed here from the capacity at initialization.
            for (int i = 0; i < rootFunction.Capacity; i++)
            {
                var slot = GenericFactory.Create<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot>(this);
                slot.Initialize(this);
                _ExpeditionSlots.Add(slot);
            }

            int dayRationPerCitizen = ResourceManager.GetState().DayRation.TotalAmount;
            // Integer division: a limit of 30 with a day ration of 4 gives 7 rations. A ration of
            // 0 or less gives 0, which also avoids dividing by zero.
            MaxRations = dayRationPerCitizen > 0 ? Defaults.Data.SCResourcesLimit / dayRationPerCitizen : 0;
        }

        #endregion

        protected override void OnActivated()
        {
            BuildingManager.GetState().CreatedStructures.AddExpeditionHandler(this);
        }

        protected override void OnDeactivated()
        {
            BuildingManager.GetState().CreatedStructures.RemoveExpeditionHandler(this);
        }

        /// <summary>
        /// Uses the first unused slot in list order; returns null when every slot is in use.
        /// </summary>
        public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot CreateExpeditionInFreeSlot()
        {
            foreach (var sl in _ExpeditionSlots)
            {
                if (sl.IsInUse == false)
                {
                    sl.CreateExpedition();
                    return sl;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null without changes when the chosen slot is already in use.
        /// </summary>
        public PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot CreateExpeditionInTargetSlot(
            PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot slot)
        {
            if (slot.IsInUse)
                return null;

            slot.CreateExpedition();
            return slot;
        }
    }
}
