/*
 * Keeps one mode instance per building-mode asset, keyed by asset ID, and relays mode lock and
 * activity changes through three events. Preferred slot skills depend on citizen skill data, so
 * they are set up later. In a fresh Initialize they wait for the citizen skills event. After
 * deserialization they wait for the game-loaded event. Each handler unsubscribes itself, so each
 * path runs at most once per subscription.
 */
using Newtonsoft.Json;
using Sirenix.Utilities;
using PC.Citizens;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

namespace PC.Buildings
{
    public class PCBuildingModesManagerState : IXRANEX.VMSerializableScriptableObject
    {
        [field: SerializeField] public event Action<PCBuildingModeInstance> EventBuildingModeLockChanged;
        [field: SerializeField] public event Action<PCBuildingModeInstance, PCBuildingInstance> EventModeActivityChangedInBuilding;
        [field: SerializeField] public event Action<PCBuildingModeInstance, bool> EventModeActivityChangedInCommunity;

        [Zenject.Inject] private PCCitizenManager                   CitizenManager;
        [Zenject.Inject] private IGameManager                       GameManager;

        /// <summary>
        /// Keyed by asset data ID; Add in Initialize throws if two assets share an ID.
        /// </summary>
        [SerializeField] private Dictionary<string, PCBuildingModeInstance> _BuildingModesByID;
        public IReadOnlyDictionary<string, PCBuildingModeInstance> BuildingModesByID => _BuildingModesByID;

        public void Initialize(PCBuildingModesManager modesManager)
        {
            SetParent(modesManager);

            _BuildingModesByID = new Dictionary<string, PCBuildingModeInstance>();
            foreach (PCBuildingModeAsset asset in modesManager.BuildingModesAssetSet.GetAssets())
            {
                PCBuildingModeInstance mode = GenericFactory.Create<PCBuildingModeInstance>(this);
                mode.Initialize(asset);
                _BuildingModesByID.Add(asset.Data.ID, mode);
            }
            // Slot skills cannot be parsed until skills exist, so the work is deferred to this
            // event.
            CitizenManager.GetState().EventSkillsInitialized += InitializePreferredSlotsSkills;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Clearing the events drops all subscribers, so the destroyed state keeps no
            // references to listeners.
            EventBuildingModeLockChanged = null;
            EventModeActivityChangedInBuilding = null;
            EventModeActivityChangedInCommunity = null;

            _BuildingModesByID?.Clear();
            _BuildingModesByID = null;
        }

        private void InitializePreferredSlotsSkills()
        {
            // Unsubscribing first means later raises of the skills event do not rebuild the
            // dictionaries again.
            CitizenManager.GetState().EventSkillsInitialized -= InitializePreferredSlotsSkills;
            foreach (KeyValuePair<string, PCBuildingModeInstance> pair in _BuildingModesByID)
            {
                pair.Value.InitializePreferredSlotsSkills();
            }
        }

        public void LateInitialize()
        {
            // Calls LateInitialize on every mode, which starts each mode's trait manager where one
            // exists.
            _BuildingModesByID.ForEach(kvp => kvp.Value.LateInitialize());
        }

        public void InvokeEventBuildingModeLockChanged(PCBuildingModeInstance buildingModeInstance)
        {
            EventBuildingModeLockChanged?.Invoke(buildingModeInstance);
        }

        public void InvokeEventModeActivityChangedInBuilding(PCBuildingModeInstance buildingModeInstance, PCBuildingInstance buildingInstance)
        {
            EventModeActivityChangedInBuilding?.Invoke(buildingModeInstance, buildingInstance);
        }
        
        public void InvokeEventModeActivityChangedInCommunity(PCBuildingModeInstance buildingModeInstance, bool activated)
        {
            EventModeActivityChangedInCommunity?.Invoke(buildingModeInstance, activated);
        }
         
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                // ProductionSlotsBySkills is excluded from JSON, so after loading it is rebuilt
                // once the game reports it has finished loading.
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }
           
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            InitializePreferredSlotsSkills();
        }
    }
}
