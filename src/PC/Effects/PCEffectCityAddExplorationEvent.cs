/*
 * Picks idle derelict buildings that match given ids, tags or level-generator tiers and gives each
 * one a repeatable event taken from a comma-separated list, cycling through the events in turn.
 * Execute parses the values and resolves the events through the events state. It then asks
 * GetBuildingToAddEvents for candidate instances, shuffles them and writes an event id into the
 * first derelict module of the first N, where N comes from GetExplorationEventsCount. Candidate
 * selection also initialises a missing request provider and cancels scavenging on each matching
 * instance. GetExplorationEventsCount runs that same selection, so calling it has those side
 * effects too. Optional fourth and fifth values turn on fog reveal and set a potential approach
 * resource.
 */
using System;
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityAddExplorationEvent", menuName = "PC/Effects/City/AddExplorationEvent")]
    public class PCEffectCityAddExplorationEvent : PCEffectCity
    {
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCGameEventsManager EventsManager;
        [Inject] private PCResourceManager ResourceManager;

        /// <summary>
        /// Ids in the building list that contain this prefix act as tier filters. For example,
        /// "LevelGeneratorTierTag_T2" yields tier "T2", and the full entry also stays in the id
        /// list that HasCorrectId checks.
        /// </summary>
        private const string LevelGeneratorTierTagPrefix = "LevelGeneratorTierTag_";

        protected override int RequiredNumberOfValues
        {
            get
            {
                return 3; // eventId, numberOfEvents, buildingsIds, [clear fog] and [potential approach resource] - optional
            }
        }

        protected override int MaxAllowedNumberOfValues
        {
            get
            {
                return 5; // + clear fog + potential approach resource
            }
        }

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // Each id is looked up on its own, and GetEvents logs and drops unknown ids, so the
            // list can be shorter than the input.
            string[] eventIdsList = effectDescription.Values[0].Split(',');
            List<PCGameEventInstance> events = GetEvents(eventIdsList);
                
            // Only returns when none of the ids resolved; if some resolve, the effect still
            // proceeds.
            if (events.Count == 0)
            {
                Debug.LogError($"[{nameof(PCEffectCityAddExplorationEvent)}] No events found.");
                return;
            }

            // This count is already capped at the number of matching derelicts, and it is 0 when
            // the count value fails to parse, in which case the loop below does nothing.
            int eventsCount = GetExplorationEventsCount(effectDescription);

            // Fog clearing is on only when a fourth value exists and PCCondition.CompareValues
            // finds it equal to true.
            bool clearFog = effectDescription.Values.Count >= 4 && PCCondition.CompareValues(true, effectDescription.Values[3]);

            PCResource potentialApproachResource = null;

            if (effectDescription.Values.Count >= 5)
            {
                // The resource is looked up by id; if the lookup yields null, the resource
                // assignment below is skipped.
                potentialApproachResource = ResourceManager.GetResource(effectDescription.Values[4]);
            }
            
            string[] derelictsIds = effectDescription.Values[2].Split(',');
            // Runs the candidate selection again; shuffling makes the choice of derelicts that get
            // events random on each run.
            List<PCBuildingInstance> buildingsToAddEvent = GetBuildingToAddEvents(derelictsIds);
            buildingsToAddEvent.Shuffle();

            // Keeps buildingsToAddEvent[i] in range by cutting eventsCount down to the number of
            // candidates found here.
            if (buildingsToAddEvent.Count < eventsCount)
            {
                Debug.LogError(
                    $"[{nameof(PCEffectCityAddExplorationEvent)}]: 2nd parameter is too high. There is no enough buildings with specified ids: [{effectDescription.Values[2]}]");
                eventsCount = buildingsToAddEvent.Count;
            }

            // Advances only when an event is actually assigned, so events are dealt in turn across
            // the derelicts that receive one; e.g. with events A, B and three derelicts the ids go
            // A, B, A.
            int lastEventIndex = 0;
            for (int i = 0; i < eventsCount; i++)
            {
                int eventIndex = lastEventIndex % events.Count;
                // Only the first derelict module of each instance gets the event; an instance with
                // an empty module list yields null here and is skipped without using up an event.
                PCBuildingDerelictModule freeDerelict =
                    buildingsToAddEvent[i].DerelictModulesController.DerelictModules.FirstOrDefault();
                if (freeDerelict != null)
                {
                    lastEventIndex++;
                    Debug.Log($"Added event [{events[eventIndex].HubAsset.Data.ID}] to derelict [{buildingsToAddEvent[i].Building.Asset.Data.ID}]");
                    
                    freeDerelict.ExtraRepeatableEvent = events[eventIndex].HubAsset.Data.ID;

                    if (clearFog)
                    {
                        // Reveals only the tile at the centre of the building's structure.
                        buildingsToAddEvent[i].GetStructureInstance().CenterTile.Tile.VisibilityController.QuickReveal(false);
                    }

                    if (potentialApproachResource != null)
                    {
                        freeDerelict.PotentialApproachResource = potentialApproachResource;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the requested count from the second value and caps it at the number of currently
        /// eligible derelicts; e.g. a request of 5 with 3 eligible derelicts returns 3.
        /// </summary>
        public int GetExplorationEventsCount(PCEffectDescription effectDescription)
        {
            int generatedEventsCount;
            if (!TryParseToInt(effectDescription.Values[1], out generatedEventsCount))
            {
                Debug.LogError($"[{nameof(PCEffectCityAddExplorationEvent)}] Parameter is not in correct format.");
                return 0;
            }

            string[] derelictsIds = effectDescription.Values[2].Split(',');
            List<PCBuildingInstance> buildingsToAddEvent = GetBuildingToAddEvents(derelictsIds);

            return Math.Min(generatedEventsCount, buildingsToAddEvent.Count);
        }

        /// <summary>
        /// Resolves each id through the events state in input order, logging and skipping ids that
        /// don't exist; a duplicate id adds a duplicate entry, so that event comes up more often in
        /// the rotation.
        /// </summary>
        private List<PCGameEventInstance> GetEvents(string[] eventsIds)
        {
            List<PCGameEventInstance> events = new List<PCGameEventInstance>();
            foreach (string eventId in eventsIds)
            {
                PCGameEventInstance gameEvent = EventsManager.GetState().GetEventByID(eventId);
                if (gameEvent == null)
                {
                    Debug.LogError($"There is no event with id [{eventId}]");
                    continue;
                }

                events.Add(gameEvent);
            }

            return events;
        }

        /// <summary>
        /// Returns each instance of a derelict building that passes the id/tag and tier filters,
        /// has a derelict module list, and whose modules are all non-null, hold no extra repeatable
        /// event and have no citizens to find.
        /// </summary>
        private List<PCBuildingInstance> GetBuildingToAddEvents(string[] derelictIds)
        {
            List<PCBuildingInstance> derelictsToAddEvent = new List<PCBuildingInstance>();
            List<string> levelGeneratorTiersIds = GetLevelGeneratorTiersIds(derelictIds);

            var allBuildings = BuildingManager.GetAllBuildings();
            foreach (PCBuilding building in allBuildings.Values)
            {
                if (!building.IsDerelict)
                {
                    continue;
                }

                foreach (PCBuildingInstance buildingInstance in building.BuildingInstances)
                {
                    if (!IsCorrectBuilding(buildingInstance, derelictIds, levelGeneratorTiersIds))
                    {
                        continue;
                    }

                    if (buildingInstance.DerelictModulesController == null ||
                        buildingInstance.DerelictModulesController.DerelictModules == null)
                    {
                        continue;
                    }

                    if (buildingInstance.DerelictModulesController.RequestProvider == null)
                    {
                        buildingInstance.DerelictModulesController.InitRequestProvider();
                    }

                    // This runs before the eligibility check below, so a matching instance with
                    // modules is reset even when it turns out not to be eligible.
                    buildingInstance.DerelictModulesController.CancelScavenge();

                    // Starts true, so an instance with an empty module list counts as eligible.
                    bool emptyDerelict = true;
                    foreach (PCBuildingDerelictModule derelictModule in buildingInstance.DerelictModulesController
                                 .DerelictModules)
                    {
                        if (derelictModule == null)
                        {
                            // A single null module disqualifies the whole instance.
                            emptyDerelict = false;
                            continue;
                        }

                        if (!derelictModule.ExtraRepeatableEvent.IsNullOrEmpty())
                        {
                            emptyDerelict = false;
                            continue;
                        }

                        if (derelictModule.DataInstance.CitizensToFound !=
                            PCDataDerelictModulesTuple.ECitizensToFound.None)
                        {
                            emptyDerelict = false;
                        }
                    }

                    if (emptyDerelict)
                    {
                        derelictsToAddEvent.Add(buildingInstance);
                    }
                }
            }

            return derelictsToAddEvent;
        }

        /// <summary>
        /// Extracts tier names from entries that carry the prefix, e.g. ["Farm",
        /// "LevelGeneratorTierTag_A"] gives ["A"]; Replace strips every occurrence of the prefix,
        /// not only a leading one.
        /// </summary>
        private List<string> GetLevelGeneratorTiersIds(string[] derelictIds)
        {
            List<string> tiersIds = new List<string>();
            foreach (string id in derelictIds)
            {
                if (id.Contains(LevelGeneratorTierTagPrefix))
                {
                    tiersIds.Add(id.Replace(LevelGeneratorTierTagPrefix, ""));
                }
            }

            return tiersIds;
        }

        private bool IsCorrectBuilding(PCBuildingInstance buildingInstance, string[] derelictIds,
            List<string> requiredTiers)
        {
            // Both the id/tag match and the tier filter must pass.
            return HasCorrectId(buildingInstance, derelictIds) && HasCorrectTier(buildingInstance, requiredTiers);
        }

        /// <summary>
        /// Matches when the asset id, or any of the asset's tags, appears in the list. Entries are
        /// compared as-is, so a tier-tag entry only matches an id or tag that is literally equal to
        /// it.
        /// </summary>
        private bool HasCorrectId(PCBuildingInstance buildingInstance, string[] derelictIds)
        {
            bool hasCorrectId = derelictIds.Contains(buildingInstance.Building.Asset.Data.ID);

            foreach (string tag in buildingInstance.Building.Asset.Data.Tag)
            {
                if (derelictIds.Contains(tag))
                {
                    hasCorrectId = true;
                }
            }

            return hasCorrectId;
        }

        /// <summary>
        /// With no tier filter every building passes; otherwise the first TypeByRevision entry of
        /// the map square asset behind the building's logistic point must be one of the requested
        /// tiers.
        /// </summary>
        private bool HasCorrectTier(PCBuildingInstance buildingInstance, List<string> requiredTiers)
        {
            bool hasCorrectTier = true;
            string buildingLevelGeneratorTier = buildingInstance.LogisticPoint.Tile.ParentSection.SourceMapSquareAsset
                .TypeByRevision[0]; //level generator tier
            if (requiredTiers.Count > 0)
            {
                hasCorrectTier = requiredTiers.Contains(buildingLevelGeneratorTier);
            }

            return hasCorrectTier;
        }
    }
}
