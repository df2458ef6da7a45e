/*
 * Building function with one workforce, created when the function is initialized. Workers are
 * cleared on pause and the workforce is disposed on disposal.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionWithSingleWorkforce : PCBuildingFunctionAbstract
    {
        [field: SerializeField] public PCCitizenWorkforce Workforce { get; private set; }
        [Inject] private PCCitizenManager CitizenManager;
        protected override void OnInitialize()
        {
            base.OnInitialize();

            InitializeWorkforce();
        }

        private void InitializeWorkforce()
        {
            Workforce = GenericFactory.Create<PCCitizenWorkforce>(this);
            // Buildings used only by a group get a single scavenging-skill slot entry with value
            // -1. Others take the mode's production slots by skill.
            Workforce.Initialize(
                BuildingInstance,
                BuildingInstance,
                BuildingInstance.IsUsedOnlyByGroup() ? new (){{CitizenManager.GetState().ScavengingSkill, -1}} : Function.RelatedBuildingMode.ProductionSlotsBySkills,
                true,
                false,
                false);
        }

        /// <summary>
        /// Pausing removes every worker, so the building runs without staff while paused.
        /// </summary>
        protected override void OnPaused()
        {
            base.OnPaused();
            Workforce.ClearWorkers();
        }
    
        protected override void OnDisposing()
        {
            base.OnDisposing();
            Workforce.Dispose();
        }
    }
}
