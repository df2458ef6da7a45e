/*
 * Tracks which world objects a quest marker should point at, per active quest and per quest
 * condition, and announces each addition or removal through type-specific events for structures,
 * clusters and terrain tiles. RegisterLocation and UnregisterLocation maintain the nested map and
 * raise those events. Finishing a quest clears all its entries through the quest manager's
 * finished event, which is wired in Initialize. After a save loads, targets that came back as JSON
 * coordinate arrays are resolved to grid structures or tiles, and every stored entry is announced
 * again so listeners can rebuild their markers.
 */
using Newtonsoft.Json.Linq;
using Sirenix.OdinInspector;
using IXRANEX;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using Zenject;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using PC.TerrainGrid;
using PC.Conditions;
using UnityEngine;

namespace PC.Quests
{
	public class PCQuestsLocationController : VMSerializableScriptableObject
    {
        public enum MarkerType
        {
            Build,
            Scavenge,
            Approach,
            Talk,
            Work
        }

        [Inject] 
        PCQuestManager QuestManager;
        [Inject]
        IGameManager GameManager;

        [SerializeField]
        private Dictionary<PCQuest, Dictionary<string, List<(object Target, MarkerType MarkerType)>>> RegisteredLocations = null;
        /// <summary>
        /// Exposes the same live instance, read-only only at the top level; the inner dictionaries
        /// and lists can still be changed.
        /// </summary>
        public IReadOnlyDictionary<PCQuest, Dictionary<string, List<(object Target, MarkerType MarkerType)>>> ProvideRegisteredLocations => RegisteredLocations;

        public event Action<string, PCStructureInstance, MarkerType, PCQuest> EventNonSerializedStructureLocationTargetRegistered;
        public event Action<string, PCCluster, MarkerType, PCQuest> EventNonSerializedClusterLocationTargetRegistered;
        public event Action<string, PCTerrainGridTile, MarkerType, PCQuest> EventNonSerializedTileLocationTargetRegistered;

        public event Action<string, PCStructureInstance> EventNonSerializedStructureLocationTargetUnregistered;
        public event Action<string, PCCluster> EventNonSerializedClusterLocationTargetUnregistered;
        public event Action<string, PCTerrainGridTile> EventNonSerializedTileLocationTargetUnregistered;

        /// <summary>
        /// Must run before any registration: it creates the empty map and subscribes
        /// UnregisterQuest so finished quests drop their markers. It returns the instance so the
        /// call can be chained.
        /// </summary>
        public PCQuestsLocationController Initialize()
        {
            RegisteredLocations = new Dictionary<PCQuest, Dictionary<string, List<(object Target, MarkerType MarkerType)>>>();
            QuestManager.GetState().EventQuestFinished += UnregisterQuest;

            return this;
        }

        private string GetQuestConditionID(PCQuest quest, PCConditionDescription conditionDescription)
        {
            // Joins the quest asset ID and the condition ID with no separator; for example, quest
            // "Q1" and condition "C2" give "Q1C2". This string keys the inner map and is passed to
            // every event.
            return quest.Asset.Data.ID + conditionDescription.Id;
        }
        public void RegisterLocation(PCQuest quest, PCConditionDescription conditionDescription, MarkerType markerType, object target)
        {
            // Only active quests get markers; calls for any other state are ignored and raise no
            // event.
            if (quest.State != PCQuest.EQuestState.Active)
                return;

            if (RegisteredLocations.TryGetValue(quest, out Dictionary<string, List<(object Target, MarkerType MarkerType)>> bootAllocationByConditionId) == false)
            {
                bootAllocationByConditionId = new Dictionary<string, List<(object Target, MarkerType MarkerType)>>();
                RegisteredLocations.Add(quest, bootAllocationByConditionId);
            }
            var qid = GetQuestConditionID(quest, conditionDescription);
            if (bootAllocationByConditionId.TryGetValue(qid, out List<(object Target, MarkerType MarkerType)> conditionTargets) == false)
            {
                conditionTargets = new List<(object Target, MarkerType MarkerType)>();
                bootAllocationByConditionId.Add(qid, conditionTargets);
            }

            // The duplicate check uses reference equality on object. The same instance registered
            // twice under one condition is therefore kept once, and no second event fires, even
            // when the marker type differs.
            foreach (var (Target, _) in conditionTargets)
            {
                if (Target == target)
                    return;
            }

            // Reseeds Unity's global generator from the current tick count, then picks an insert
            // position from 0 to Count inclusive. With two existing targets, the new one lands at
            // index 0, 1 or 2, so list order is shuffled rather than following insertion order.
            UnityEngine.Random.InitState((int)DateTime.Now.Ticks);
            int randomIndex = UnityEngine.Random.Range(0, conditionTargets.Count + 1);

            conditionTargets.Insert(randomIndex, (target, markerType));

            InvokeTargetEvent(quest, qid, markerType, target);
        }
        private void InvokeTargetEvent(PCQuest quest, string questConditionID, MarkerType markerType, object target)
        {
            // Dispatches on the runtime type; a target of any other type stays in the list but
            // raises no event.
            switch (target)
            {
                case PCStructureInstance structure:
                    EventNonSerializedStructureLocationTargetRegistered?.Invoke(questConditionID, structure, markerType, quest);
                    break;
                case PCCluster cluster:
                    EventNonSerializedClusterLocationTargetRegistered?.Invoke(questConditionID, cluster, markerType, quest);
                    break;
                case PCTerrainGridTile tile:
                    EventNonSerializedTileLocationTargetRegistered?.Invoke(questConditionID, tile, markerType, quest);
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// The first matching entry triggers the removal path, which itself removes all matches at
        /// once and raises the unregister event for the target.
        /// </summary>
        public void UnregisterLocation(PCQuest quest, PCConditionDescription conditionDescription, object target)
        {
            // An unknown quest or condition returns silently, and a target that was never
            // registered raises no unregister event.
            if (RegisteredLocations.TryGetValue(quest, out Dictionary<string, List<(object Target, MarkerType MarkerType)>> bootAllocationByConditionId) == false)
                return;

            string qid = GetQuestConditionID(quest, conditionDescription);
            if (bootAllocationByConditionId.TryGetValue(qid, out List<(object Target, MarkerType MarkerType)> conditionTargets) == false)
                return;

            for (int i = conditionTargets.Count - 1; i >= 0; i--)
            {
                if (conditionTargets[i].Target != target)
                    continue;

                UnregisterLocation(quest, qid, target, true);
                break;
            }
        }
        private void UnregisterLocation(PCQuest quest, PCConditionDescription conditionDescription, object target, bool removeFromDictionary)
        {
            string questWID = GetQuestConditionID(quest, conditionDescription);

            UnregisterLocation(quest, questWID, target, removeFromDictionary);
        }
        /// <summary>
        /// When removeFromDictionary is true, every entry holding the target is removed back to
        /// front so indexes stay valid, and an emptied condition is dropped from the quest's map;
        /// the quest entry itself stays. The event is raised in either case, even if nothing
        /// matched.
        /// </summary>
        private void UnregisterLocation(PCQuest quest, string questConditionID, object target, bool removeFromDictionary)
        {
            if (removeFromDictionary && 
                RegisteredLocations.TryGetValue(quest, out var bootAllocationByConditionId) && 
                bootAllocationByConditionId.TryGetValue(questConditionID, out var conditionTargets))
            {
                for (int i = conditionTargets.Count - 1; i >= 0; i--)
                {
                    if (conditionTargets[i].Target != target)
                        continue;

                    conditionTargets.RemoveAt(i);
                }
                if (conditionTargets.Count == 0)
                    bootAllocationByConditionId.Remove(questConditionID);
            }

            switch (target)
            {
                case PCStructureInstance structure:
                    EventNonSerializedStructureLocationTargetUnregistered?.Invoke(questConditionID, structure);
                    break;
                case PCCluster cluster:
                    EventNonSerializedClusterLocationTargetUnregistered?.Invoke(questConditionID, cluster);
                    break;
                case PCTerrainGridTile tile:
                    EventNonSerializedTileLocationTargetUnregistered?.Invoke(questConditionID, tile);
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Runs when the quest manager reports a finished quest. Per-target calls pass false, and
        /// the quest is removed only after the loops, because removing from the lists being
        /// enumerated would make foreach throw.
        /// </summary>
        private void UnregisterQuest(PCQuestInstance questInstance)
        {
            var quest = questInstance.Quest;
            if (RegisteredLocations.TryGetValue(quest, out var bootAllocationByConditionId) == false)
                return;

            foreach (var bootAllocationByConditionIdKVP in bootAllocationByConditionId)
            {
                foreach (var item in bootAllocationByConditionIdKVP.Value)
                {
                    UnregisterLocation(quest, bootAllocationByConditionIdKVP.Key, item.Target, false);
                }
            }

            RegisteredLocations.Remove(quest);
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Defers marker restoration to EventGameLoaded; the lock is taken on the game manager
            // object itself around the subscription.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        void OnGameLoaded()
        {
            // Unsubscribes first, so the handler runs once per deserialization.
            GameManager.EventGameLoaded -= OnGameLoaded;

            foreach (var quest in RegisteredLocations)
            {
                foreach (var markersByQuestCondition in quest.Value)
                {
                    // Resolution must come before the invokes, because a raw JArray matches no
                    // case in InvokeTargetEvent and would be skipped.
                    FixJArray(markersByQuestCondition.Value, quest.Key, markersByQuestCondition.Key);

                    foreach (var markersForTarget in markersByQuestCondition.Value)
                    {
                        InvokeTargetEvent(quest.Key, markersByQuestCondition.Key, markersForTarget.MarkerType, markersForTarget.Target);
                    }
                }
            }
        }
        private void FixJArray(List<(object Target, MarkerType MarkerType)> currentTargetList, PCQuest quest, string questConditionID)
        {
            for (int i = 0; i < currentTargetList.Count; i++)
            {
                // A target restored from JSON as a JArray is read as an [x, y] grid position;
                // arrays of any other length are left unchanged.
                if (currentTargetList[i].Target is not JArray jArray)
                    continue;

                var positionArray = jArray.ToObject<int[]>();
                if (positionArray.Length != 2)
                    continue;

                var tile = PCTerrainGridController.Instance.GetTile(positionArray[0], positionArray[1]);
                // A structure standing on the tile takes precedence over the tile itself as the
                // new target.
                tile.TryGetStructure(out var structure);
                if (structure != null)
                {
                    // List elements are tuples copied by value, so the whole entry is reassigned
                    // by index; this is why the loop uses for rather than foreach.
                    currentTargetList[i] = (structure, currentTargetList[i].MarkerType);
                }
                else
                {
                    currentTargetList[i] = (tile, currentTargetList[i].MarkerType);
                }
            }
        }
    }
}
