/*
 * Keeps the shared runtime state of the logistics system: the road lookup, the sets of request
 * providers and receivers, the regions controller, paths waiting to be recalculated, a per-road
 * tile price counter, a global top-priority counter and a cap on concurrent logistic actions.
 * Other code changes this state directly and raises the change events through the Invoke helpers,
 * which only forward to subscribers. A new state is set up by Initialize, which creates its
 * containers and binds to the game's save events. A deserialized state instead waits for the
 * game-loaded event before binding. Around each save, every registered path is told first to
 * prepare and then to rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Buildings;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;

namespace PC.Logistics
{
    public class PCLogisticManagerState : VMSerializableScriptableObject
    {
        [Inject]
        private PCDefaults Defaults;

        [Inject]
        private PCBuildingManager BuildingManager;

        [Inject]
        private IGameManager GameManager;

        /// <summary>
        /// Filled and read by other code; this class only clears it on destroy.
        /// </summary>
        public Dictionary<string, PCLogisticRoad> RoadById = new Dictionary<string, PCLogisticRoad>();

        public HashSet<PCLogisticRequestProvider> RequestProviders = new HashSet<PCLogisticRequestProvider>();
        public HashSet<PCLogisticRequestReceiver> RequestReceivers = new HashSet<PCLogisticRequestReceiver>();

        public PCLogisticRegionsConnectorsController RegionsController;
        
        /// <summary>
        /// Paths queued for recalculation; the set holds each path once, however often it is
        /// queued.
        /// </summary>
        public HashSet<PCLogisticPath> LogisticPathsToRecalculate = new HashSet<PCLogisticPath>();
        
        public bool RecalculatePathsLocked = false;
        
        public bool NeedToRecalculatePaths = false;

        [SerializeField]
        private Dictionary<PCLogisticRoad, int> RoadPriceCounter = new Dictionary<PCLogisticRoad, int>();

        [SerializeField]
        private int TopPriority = 100;

        [NonSerialized]
        [JsonIgnore]
        private HashSet<PCLogisticPath> RegisteredLogisticPaths = new HashSet<PCLogisticPath>();

        [SerializeField]
        private PCSerializationContainerScriptableObject _SerializablePaths;
        
        [JsonIgnore]
        private VMSerializationIgnoredScriptableObject _NonSerializablePaths;
        
        [field: SerializeField]
        public event Action EventRecalculatePaths;
        
        /// <summary>
        /// Each Invoke helper only forwards to its event and does nothing when there are no
        /// subscribers.
        /// </summary>
        public void InvokeEventRecalculatePaths() => EventRecalculatePaths?.Invoke();

        [field: SerializeField]
        public event Action<PCLogisticRoadInstance> EventLogisticRoadCreated;

        public void InvokeEventLogisticRoadCreated(PCLogisticRoadInstance road) => EventLogisticRoadCreated?.Invoke(road);

        [field: SerializeField]
        public event Action<PCLogisticRoad, PCConstructionCommand> EventLogisticRoadConstructionCanceled;

        public void InvokeEventLogisticRoadConstructionCanceled(PCLogisticRoad road, PCConstructionCommand command) =>
            EventLogisticRoadConstructionCanceled?.Invoke(road, command);

        [field: SerializeField]
        public event Action<PCLogisticRoad, PCConstructionCommand> EventLogisticRoadConstructing;

        public void InvokeEventLogisticRoadConstructing(PCLogisticRoad road, PCConstructionCommand command) =>
            EventLogisticRoadConstructing?.Invoke(road, command);

        [field: SerializeField]
        public event Action<PCLogisticRoadInstance> EventLogisticRoadDeconstructing;

        public void InvokeEventLogisticRoadDeconstructing(PCLogisticRoadInstance road) =>
            EventLogisticRoadDeconstructing?.Invoke(road);

        [field: SerializeField]
        public event Action<PCLogisticRoadInstance> EventLogisticRoadDeconstructed;

        public void InvokeEventLogisticRoadDeconstructed(PCLogisticRoadInstance road) =>
            EventLogisticRoadDeconstructed?.Invoke(road);

        public event Action<PCLogisticRoad> EventNonSerializedConstructionModeOn;

        public void InvokeEventConstructionModeOn(PCLogisticRoad road) => EventNonSerializedConstructionModeOn?.Invoke(road);

        public event Action EventNonSerializedConstructionModeOff;

        public void InvokeEventConstructionModeOff() => EventNonSerializedConstructionModeOff?.Invoke();

        public event Action<PCLogisticRequestProvider> EventNonSerializedLogisticRequestProviderAdded;

        public void InvokeLogisticRequestProviderAddedEvent(PCLogisticRequestProvider provider) =>
            EventNonSerializedLogisticRequestProviderAdded?.Invoke(provider);

        public event Action<PCLogisticRequestProvider> EventNonSerializedLogisticRequestProviderRemoved;

        public void InvokeLogisticRequestProviderRemovedEvent(PCLogisticRequestProvider provider) =>
            EventNonSerializedLogisticRequestProviderRemoved?.Invoke(provider);

        public event Action<PCLogisticRequestReceiver> EventNonSerializedLogisticRequestReceiverAdded;

        public void InvokeLogisticRequestReceiverAddedEvent(PCLogisticRequestReceiver receiver) =>
            EventNonSerializedLogisticRequestReceiverAdded?.Invoke(receiver);

        public event Action<PCLogisticRequestReceiver> EventNonSerializedLogisticRequestReceiverRemoved;

        public void InvokeLogisticRequestReceiverRemovedEvent(PCLogisticRequestReceiver receiver) =>
            EventNonSerializedLogisticRequestReceiverRemoved?.Invoke(receiver);

        /// <summary>
        /// Returns road building 'price counter'.
        /// </summary>
        public int GetRoadPriceCounter(PCLogisticRoad data)
        {
            // A road never counted reads as 0, the same as one just reset after a paid tile.
            return !RoadPriceCounter.ContainsKey(data) ? 0 : RoadPriceCounter[data];
        }

        /// <summary>
        /// This is indication if road tile should cost materials or not.
        /// </summary>
        public bool ShouldRoadUseMaterials(PCLogisticRoad data)
        {
            // True when the counter is a multiple of RoadTilesPerPrice, which after
            // IncreaseRoadPriceCounter can only be 0. With RoadTilesPerPrice 3 and one increase
            // per placed tile, the counter runs 0, 1, 2, 0, so the first of every three tiles
            // costs materials. RoadTilesPerPrice must be non-zero, since it is used as a modulus.
            return !RoadPriceCounter.ContainsKey(data) || (RoadPriceCounter[data] % Defaults.RoadTilesPerPrice == 0);
        }
        
        public PCSerializationContainerScriptableObject SerializablePaths => _SerializablePaths;

        /// <summary>
        /// This is tracking motion count that are currently happening.
        /// </summary>
        [field: SerializeField]
        public int CurrentLogisticActions { get; private set; }

        /// <summary>
        ///     Indicates that first long path was detected.
        ///     This event must be passed onto UI tutorial Unity Event
        /// </summary>
        public event Action NonSerializedFirstLongPathEvent;

        /// <summary>
        /// Raised on every call to IncreaseLogisticAction or DecreaseLogisticAction.
        /// </summary>
        public event Action NonSerializedLogisticActionsCountChangedEvent;

        /// <summary>
        ///     It is invoked when the top priority for tasks gets changed.
        /// </summary>
        public event Action NonSerializedGlobalTopPriorityChangedEvent;

        public int GetNewTopPriority()
        {
            // Incremented before returning, so each call yields a value greater than any earlier
            // one.
            TopPriority++;
            return TopPriority;
        }

        public void InvokeNonSerializedGlobalTopPriorityChangedEvent() => NonSerializedGlobalTopPriorityChangedEvent?.Invoke();

        /// <summary>
        /// Reads the counter without advancing it. PCLogisticPriority compares its stamp with this
        /// value to tell whether it holds the newest top priority.
        /// </summary>
        public int GetCurrentTopPriorityValue() => TopPriority;

        public VMSerializationIgnoredScriptableObject NonSerializablePaths
        {
            get
            {
                // Created lazily on first access. Once InternalDestroy is set no new container is
                // made, so during teardown this can return null.
                if (_NonSerializablePaths == null && !InternalDestroy)
                {
                    _NonSerializablePaths = GenericFactory.Create<VMSerializationIgnoredScriptableObject>(this);
                    _NonSerializablePaths.name = "NonSerializablePaths";
                }

                return _NonSerializablePaths;
            }
        }

        public void Initialize()
        {
            _SerializablePaths = GenericFactory.Create<PCSerializationContainerScriptableObject>(this);
            _SerializablePaths.name = "SerializablePaths";


            // The regions controller must be initialized right after creation; OnDestroy later
            // destroys it.
            RegionsController = GenericFactory.Create<PCLogisticRegionsConnectorsController>(this);
            RegionsController.Initialize();
            
            // A deserialized state binds these same handlers later, through OnGameLoaded.
            BindSaveEvents();
        }

        /// <summary>
        /// Increments <see cref="RoadPriceCounter"/>.
        /// </summary>
        public void IncreaseRoadPriceCounter(PCLogisticRoad data)
        {
            // A road with no entry starts from 0 before the increment.
            if (!RoadPriceCounter.ContainsKey(data))
            {
                RoadPriceCounter.Add(data, 0);
            }

            RoadPriceCounter[data]++;

            // Wraps to 0 on reaching RoadTilesPerPrice. With 3, the counter goes 2 -> 3 -> 0, so
            // the next ShouldRoadUseMaterials returns true.
            if (RoadPriceCounter[data] % Defaults.RoadTilesPerPrice == 0)
            {
                RoadPriceCounter[data] = 0;
            }
        }

        /// <summary>
        /// Decrements <see cref="RoadPriceCounter"/>.
        /// </summary>
        public void DecreaseeRoadPriceCounter(PCLogisticRoad data)
        {
            if (!RoadPriceCounter.ContainsKey(data))
            {
                RoadPriceCounter.Add(data, 0);
            }

            RoadPriceCounter[data]--;

            // Reverses IncreaseRoadPriceCounter by wrapping below zero to the top of the range.
            // With 3, the counter goes 0 -> -1 -> 2, and a road with no entry also ends at 2.
            if (RoadPriceCounter[data] < 0)
            {
                RoadPriceCounter[data] = Defaults.RoadTilesPerPrice-1;
            }
        }
        
        /// <summary>
        /// Max can be upgraded through bonuses.
        /// </summary>
        public bool CanStartNewLogisticAction => CurrentLogisticActions < MaxLogisticActions;

        public int MaxLogisticActions => Defaults.Data.ScavengeExploreApproachLimit + AdditionalActionSlots;
        public int AdditionalActionSlots
        {
            get
            {
                PCCreatedStructures data = BuildingManager.GetState().CreatedStructures;
                // Unity's object truth test: a missing or destroyed structures container gives no
                // extra slots.
                if (!data)
                {
                    return 0;
                }
                // Each storage building instance and each scavengers camp adds one slot. With
                // ScavengeExploreApproachLimit 3, two storage buildings and one camp,
                // MaxLogisticActions is 6.
                return data.StorageBuildingInstances.Count + data.ScavengersCamps.Count;
            }
        }
        

        public void IncreaseLogisticAction()
        {
            CurrentLogisticActions++;
            NonSerializedLogisticActionsCountChangedEvent?.Invoke();
        }

        public void DecreaseLogisticAction()
        {
            CurrentLogisticActions--;
            // Clamps at zero so an extra decrease cannot make the count negative; the event is
            // still raised when nothing changed.
            CurrentLogisticActions = Mathf.Max(CurrentLogisticActions, 0);
            NonSerializedLogisticActionsCountChangedEvent?.Invoke();
        }

        public void NotifyLongPathDetected()
        {
            // One-shot: the flag is serialized, so once the event has fired it does not fire
            // again, even after a save and load.
            if (FirstLongPathInvoked)
            {
                return;
            }
            FirstLongPathInvoked = true;
            NonSerializedFirstLongPathEvent?.Invoke();
        }
        
        [SerializeField]
        private bool FirstLongPathInvoked = false;
        
        
        #region Path Recalculation and Rebuild

        //Before the game is saved every registered path gets prepared for saving.

        private void OnBeforeGameSaved()
        {
            // Iterates over a copy so the registered set can change during the path callbacks
            // without breaking the enumeration.
            var paths = new HashSet<PCLogisticPath>(RegisteredLogisticPaths);
            foreach (PCLogisticPath path in paths)
            {
                path.OnBeforeGameSaved();
            }
        }

        //After Game Was saved we need to rebuild this path. 
        private void OnAfterGameSaved()
        {
            // Same copy as before saving, so paths can register or unregister while they are being
            // rebuilt.
            var paths = new HashSet<PCLogisticPath>(RegisteredLogisticPaths);
            foreach (PCLogisticPath path in paths)
            {
                path.HandleNonSerializedPathAfterSave();
            }
        }

        /// <summary>
        /// Adding a path twice has no effect, and removing an unknown path is ignored.
        /// </summary>
        public void RegisterPath(PCLogisticPath path)
        {
            RegisteredLogisticPaths.Add(path);
        }

        public void UnregisterPath(PCLogisticPath path)
        {
            RegisteredLogisticPaths.Remove(path);
        }
        #endregion
        
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                // The save events are not bound at this point; binding waits until the game has
                // finished loading.
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            // Unsubscribes itself first, so this runs only once per deserialization.
            GameManager.EventGameLoaded -= OnGameLoaded;
            BindSaveEvents();
        }

        private void BindSaveEvents()
        {
            GameManager.EventBeforeGameSaved += OnBeforeGameSaved;
            GameManager.EventAfterGameSaved += OnAfterGameSaved;
        }

        public override void OnDestroy()
        {
            // Unhooked first, so later saves no longer call into this object.
            GameManager.EventBeforeGameSaved -= OnBeforeGameSaved;
            GameManager.EventAfterGameSaved -= OnAfterGameSaved;

            // The regions controller is destroyed only when PCGameController allows OnDestroy work
            // for this object; its reference is dropped further down either way.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                DestroyImmediate(RegionsController);
            }
            
            base.OnDestroy();
            // Clearing all event delegates and collections releases the references held to
            // subscribers, roads, paths and participants.
            EventRecalculatePaths = null;
            EventLogisticRoadCreated = null;
            EventLogisticRoadConstructionCanceled = null;
            EventLogisticRoadConstructing = null;
            EventLogisticRoadDeconstructing = null;
            EventLogisticRoadDeconstructed = null;
            EventNonSerializedConstructionModeOn = null;
            EventNonSerializedConstructionModeOff = null;
            EventNonSerializedLogisticRequestProviderAdded = null;
            EventNonSerializedLogisticRequestProviderRemoved = null;
            EventNonSerializedLogisticRequestReceiverAdded = null;
            EventNonSerializedLogisticRequestReceiverRemoved = null;
            RoadById?.Clear();
            RequestProviders?.Clear();
            RequestReceivers?.Clear();
            RegionsController = null;
            LogisticPathsToRecalculate?.Clear();
            RoadPriceCounter?.Clear();
            _SerializablePaths = null;
            _NonSerializablePaths = null;
            NonSerializedFirstLongPathEvent = null;
            NonSerializedLogisticActionsCountChangedEvent= null;
            NonSerializedGlobalTopPriorityChangedEvent= null;
            RegisteredLogisticPaths?.Clear();
        }
    }
}
