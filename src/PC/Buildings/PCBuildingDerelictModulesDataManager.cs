/*
 * Holds derelict building module data in a ScriptableObject manager and a separate state object.
 * The manager exposes two asset sets, one of module assets and one of module set assets, and
 * forwards Initialize and LateInitialize to its state. Initialize must run first, because it
 * creates the state's dictionaries. The state indexes set assets by ID, wraps each module asset in
 * a data instance keyed by ID, creates an encounter manager, and in late initialization checks
 * each module's repeatable event wiring, logging errors only. It also tracks one current module
 * event owner and initializer and raises an event when they change.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCBuildingDerelictModulesDataManager", menuName = "PC/Buildings/Derelicts/PCBuildingDerelictModulesDataManager")]
    public class PCBuildingDerelictModulesDataManager : PCManagerWithState<PCBuildingDerelictModulesDataManagerState>, IModableManager
    {
        [field:SerializeField] public PCBuildingDerelictModuleAssetSet DerelictModulesAssetSet { get; private set; }
        [field:SerializeField] public PCBuildingDerelictModuleSetsAssetSet DerelictModuleSetsAssetSet { get; private set; }
        
        /// <summary>
        /// Returns both sets in a fixed order, modules first; either entry is null if it was not
        /// assigned.
        /// </summary>
        public override List<VMAbstractAssetSet> GetAssetSets() {
            return new List<VMAbstractAssetSet>() {DerelictModulesAssetSet, DerelictModuleSetsAssetSet};
        }

        /// <summary>
        /// Sets the parent before the state initializes, since the state reads both asset sets from
        /// this manager.
        /// </summary>
        public void Initialize(VMScriptableObject parent)
        {
            this.SetParent(parent);
            GetState().Initialize(this);
        }

        public void LateInitialize()
        {
            GetState().LateInitialize();
        }

        /// <summary>
        /// Builds the default tuple list for one worksheet name; RefreshAssetSet then checks both
        /// sets against it, so only the set whose worksheet matches is refreshed.
        /// </summary>
        public void RefreshDerelictModuleSets()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(DerelictModuleSetsAssetSet.Data.WorksheetName));
        }

        public void RefreshDerelictModules()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(DerelictModulesAssetSet.Data.WorksheetName));
        }
        
        /// <summary>
        /// Each pair is a file name and whether the refresh is additive. Module sets are checked
        /// and refreshed before modules, and an unassigned set fails the Unity object test and is
        /// skipped. ShouldRefreshAssetSet supplies the additive flag for each set, and the out
        /// parameter overwrites the shared variable on the second check.
        /// </summary>
        public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            bool additiveFlag;
            if (DerelictModuleSetsAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive,
                    DerelictModuleSetsAssetSet.Data.WorksheetName, out additiveFlag))
            {
                // Success only produces a log; a failed refresh is silent.
                if (DerelictModuleSetsAssetSet.RefreshDataSetWithAssets(null, null, additiveFlag))
                {
                    Debug.Log("PCActorsManager.RefreshActors: Refresh successful!!!");
                }
            }

            if (DerelictModulesAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive,
                    DerelictModulesAssetSet.Data.WorksheetName, out additiveFlag))
            {
                if (DerelictModulesAssetSet.RefreshDataSetWithAssets(null, null, additiveFlag))
                {
                    Debug.Log("Refresh successful!!!");
                }
            }
        }
    }
    
    public class PCBuildingDerelictModulesDataManagerState : VMSerializableScriptableObject
    {
        [Inject] private GameEvents.PCGameEventsManager GameEventsManager;
        
        /// <summary>
        /// Null until Initialize runs, so the read-only view also returns null before then.
        /// </summary>
        [SerializeField] private Dictionary<string, PCBuildingDerelictModuleDataInstance> _DerelictModulesByID;
        public IReadOnlyDictionary<string, PCBuildingDerelictModuleDataInstance> DerelictModulesByID => _DerelictModulesByID;

        // Event Variables
        [field: SerializeField] public PCBuildingDerelictModule CurrentModuleEventOwner { get; private set; }
        [field: SerializeField] public Logistics.PCLogisticRequestExecutor CurrentModuleEventInitializer { get; private set; }
        [field: SerializeField] public event System.Action EventCurrentModuleEventOwnerChanged;

        [SerializeField] private Dictionary<string, PCBuildingDerelictModuleSetAsset> _DerelictModuleSetByID;
        public IReadOnlyDictionary<string, PCBuildingDerelictModuleSetAsset> DerelictModuleSetByID => _DerelictModuleSetByID;
        
        [field: SerializeField] public PCBuildingDerelictEncounterManager DerelictEncounterManager { get; private set; }

        public void Initialize(PCBuildingDerelictModulesDataManager derelictsManager)
        {
            this.SetParent(derelictsManager);
            _DerelictModulesByID = new Dictionary<string, PCBuildingDerelictModuleDataInstance>();
            _DerelictModuleSetByID = new Dictionary<string, PCBuildingDerelictModuleSetAsset>();

            // Dictionary.Add throws on a duplicate ID, so IDs must be unique within each asset
            // set. Set assets are indexed before module instances are created.
            foreach (var moduleSetAsset in derelictsManager.DerelictModuleSetsAssetSet.GetAssets())
            {
                _DerelictModuleSetByID.Add(moduleSetAsset.Data.ID, moduleSetAsset);
            }

            foreach (var moduleAsset in derelictsManager.DerelictModulesAssetSet.GetAssets())
            {
                // Each module asset gets its own data instance, created with this state as context
                // and then initialized from the asset.
                var instance = GenericFactory.Create<PCBuildingDerelictModuleDataInstance>(this);
                instance.Initialize(moduleAsset);
                _DerelictModulesByID.Add(moduleAsset.Data.ID, instance);
            }

            DerelictEncounterManager = GenericFactory.Create<PCBuildingDerelictEncounterManager>(this);
        }

        /// <summary>
        /// Validation only: for each module that has citizens to find and a repeatable event ID,
        /// the event must exist and its hub must offer a choice whose child is
        /// city_unassigntravelers_h0, compared case-insensitively. Failures are logged and the loop
        /// moves on without changing anything.
        /// </summary>
        public void LateInitialize()
        {
            foreach (var derelictInstance in _DerelictModulesByID.Values)
            {
                // Skip derelict without citizens to find
                if (derelictInstance.CitizensToFound == 0)
                {
                    continue;
                }
                
                // Skip repeatable event if not assigned
                if (derelictInstance.Asset.Data.RepeatableEvent.IsNullOrEmpty())
                {
                    continue;
                }

                // Needs the injected events manager and its state to be ready before this runs.
                var eventInstance = GameEventsManager.GetState().GetEventByID(derelictInstance.Asset.Data.RepeatableEvent);

                if (eventInstance == null)
                {
                    Debug.LogError("Event with id [" + derelictInstance.Asset.Data.RepeatableEvent + "] do not exist but is asign to derelict with id [" + derelictInstance.Asset.Data.ID + "]]");
                    continue;
                }

                bool childFound = false;
                foreach (var choice in eventInstance.HubAsset.ChoicesReadOnly)
                {
                    if (string.Equals(choice.Data.Child, "city_unassigntravelers_h0", System.StringComparison.OrdinalIgnoreCase))
                    {
                        childFound = true;
                        break;
                    }
                }

                if (!childFound)
                {
                    Debug.LogError("Event with id [" + derelictInstance.Asset.Data.RepeatableEvent + "] do not have any choice with event [city_unassigntravelers_h0] as a child, but is assign to derelict with id [" + derelictInstance.Asset.Data.ID + "]]");
                    continue;
                }
            }
        }

        /// <summary>
        /// Clears and nulls every reference and drops all subscribers to the owner-changed event.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            _DerelictModulesByID?.Clear();
            _DerelictModulesByID = null;

            CurrentModuleEventOwner = null;
            CurrentModuleEventInitializer = null;
            EventCurrentModuleEventOwnerChanged = null;

            _DerelictModuleSetByID?.Clear();
            _DerelictModuleSetByID = null;

            DerelictEncounterManager = null;
        }

        /// <summary>
        /// Registering the same owner and initializer pair again does nothing and raises no event;
        /// a change in either one replaces both and notifies listeners.
        /// </summary>
        public void RegisterModuleEventOwner(PCBuildingDerelictModule eventOwner, Logistics.PCLogisticRequestExecutor eventInitializer)
        {
            if (CurrentModuleEventInitializer == eventInitializer && CurrentModuleEventOwner == eventOwner) return;
            CurrentModuleEventInitializer = eventInitializer;
            CurrentModuleEventOwner = eventOwner;
            
            EventCurrentModuleEventOwnerChanged?.Invoke();
        }

        /// <summary>
        /// Always raises the change event, even if nothing was registered.
        /// </summary>
        public void UnregisterModuleEventOwner()
        {
            CurrentModuleEventInitializer = null;
            CurrentModuleEventOwner = null;
            EventCurrentModuleEventOwnerChanged?.Invoke();
        }
    }
}
