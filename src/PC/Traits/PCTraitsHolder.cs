/*
 * Records which trait instances each game source has granted: events, crises, laws, citizen
 * statuses, building modes, tech tree perks, leaders and tribes. Keyed sources each have a
 * dictionary from source to instance list, served by the generic AddTrait and RemoveTrait. Events
 * use a flat list and crises a bulk add. Every instance is created by the injected traits manager
 * with this holder as creator and the source's id. Event traits are activated on add, status
 * traits whenever they have no parent, and leader and tribe traits only when asked. Laws, modes,
 * perks and crises are never activated here, and the removal methods deactivate what they remove.
 */
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.GameEvents;
using PC.Laws;
using PC.TechTree;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitsHolder : VMSerializableScriptableObject
    {
        /// <summary>
        /// Injected, and required by every add method, which resolves trait ids through it.
        /// </summary>
        [Inject]
        private PCTraitsManager TraitsManager;

        [field: SerializeField]
        public List<PCTraitInstance> EventsTraits { get; private set; } = new List<PCTraitInstance>();

        [field: SerializeField]
        public Dictionary<PCGameEventCrisesAsset, List<PCTraitInstance>> CrisesTraits { get; private set; } = new Dictionary<PCGameEventCrisesAsset, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCLaw, List<PCTraitInstance>> LawsTraits { get; private set; } = new Dictionary<PCLaw, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCCitizenStatusInstance, List<PCTraitInstance>> StatusesTraits { get; private set; } = new Dictionary<PCCitizenStatusInstance, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCBuildingModeInstance, List<PCTraitInstance>> ModesTraits { get; private set; } = new Dictionary<PCBuildingModeInstance, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCTechTreePerk, List<PCTraitInstance>> PerksTraits { get; private set; } = new Dictionary<PCTechTreePerk, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCCitizenLeader, List<PCTraitInstance>> LeadersTraits { get; private set; } = new Dictionary<PCCitizenLeader, List<PCTraitInstance>>();

        [field: SerializeField]
        public Dictionary<PCCitizenTribe, List<PCTraitInstance>> TribesTraits { get; private set; } = new Dictionary<PCCitizenTribe, List<PCTraitInstance>>();

        /// <summary>
        /// Clears and then nulls every collection after the base teardown, so no Has, Add or Remove
        /// call may follow OnDestroy.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            EventsTraits?.Clear();
            EventsTraits = null;
            CrisesTraits?.Clear();
            CrisesTraits = null;
            LawsTraits?.Clear();
            LawsTraits = null;
            StatusesTraits?.Clear();
            StatusesTraits = null;
            ModesTraits?.Clear();
            ModesTraits = null;
            PerksTraits?.Clear();
            PerksTraits = null;
            LeadersTraits?.Clear();
            LeadersTraits = null;
            TribesTraits?.Clear();
            TribesTraits = null;
        }

        public bool HasEventTrait(string traitId)
        {
            // Matches on the instance's ID, so a given trait id can be held once across all
            // events, whichever event added it.
            return EventsTraits.Exists(t => t.ID == traitId);
        }

        public PCTraitInstance AddEventTrait(string traitId, string eventId)
        {
            // Returns null for an empty id or an id already held. A null result also comes back
            // when the manager cannot resolve the id.
            if (traitId.IsNullOrEmpty() || HasEventTrait(traitId))
            {
                return null;
            }

            if (TraitsManager.TryGetTraitById(traitId, out var trait))
            {
                var eventTraitInstance = TraitsManager.CreateTraitInstance(this, trait, ETraitActivatorType.Event, eventId);
                // Activated before it is stored in EventsTraits.
                eventTraitInstance.Activate();
                EventsTraits.Add(eventTraitInstance);
                return eventTraitInstance;
            }

            return null;
        }

        public PCTraitInstance RemoveEventTrait(string traitId)
        {
            // Removes the first instance with that id and deactivates it after taking it out of
            // the list.
            var eventTrait = EventsTraits.Find(trait => trait.ID == traitId);
            if (eventTrait == null)
            {
                return null;
            }

            EventsTraits.Remove(eventTrait);
            eventTrait.Deactivate();
            return eventTrait;
        }

        /// <summary>
        /// Creates instances for every trait id in the crisis data but does not activate them. The
        /// crisis entry is created even if no trait ends up added.
        /// </summary>
        public void AddCrisisTraits(PCGameEventCrisesAsset crisis)
        {
            if (!CrisesTraits.ContainsKey(crisis))
            {
                CrisesTraits.Add(crisis, new List<PCTraitInstance>());
            }

            var traits = CrisesTraits[crisis];
            foreach (var traitId in crisis.Data.Traits)
            {
                if (traitId.IsNullOrEmpty() || !TraitsManager.TryGetTraitById(traitId, out var trait))
                {
                    Debug.LogWarning("PCTraitsHolder.AddTrait [" + crisis.Data.ID + "]: cannot find trait with id [" + traitId + "] ");
                    // Returns rather than continues, so later ids are not processed. For example,
                    // with traits [a, b, c] and b unknown, a is added, a warning is logged for b,
                    // and c is never reached.
                    return;
                }

                // An id already present for this crisis also ends the loop, here without a
                // warning. This check compares Trait.GetId, whereas the other lookups use the
                // instance's ID.
                if (traits.Any(t => t.Trait.GetId() == traitId))
                {
                    return;
                }

                var traitInstance = TraitsManager.CreateTraitInstance(this, trait, ETraitActivatorType.Crisis, crisis.Data.ID);
                traits.Add(traitInstance);
            }
        }

        public PCTraitInstance AddLawTrait(PCLaw law, string traitId)
        {
            return AddTrait(law, LawsTraits, traitId, ETraitActivatorType.Law);
        }

        public PCTraitInstance AddStatusTrait(PCCitizenStatusInstance statusInstance, string traitId)
        {
            // Status traits pass true, so they activate on add unless they have a parent. Law,
            // mode and perk traits rely on the false default.
            return AddTrait(statusInstance, StatusesTraits, traitId, ETraitActivatorType.Status, true);
        }

        public PCTraitInstance AddModeTrait(PCBuildingModeInstance modeInstance, string traitId)
        {
            return AddTrait(modeInstance, ModesTraits, traitId, ETraitActivatorType.BuildingMode);
        }

        public PCTraitInstance AddPerkTrait(PCTechTreePerk perk, string traitId)
        {
            return AddTrait(perk, PerksTraits, traitId, ETraitActivatorType.TechTree);
        }

        /// <summary>
        /// Leader and tribe traits let the caller choose whether to activate, and default to not
        /// activating.
        /// </summary>
        public PCTraitInstance AddLeaderTrait(PCCitizenLeader leader, string traitId, bool activateTrait = false)
        {
            return AddTrait(leader, LeadersTraits, traitId, ETraitActivatorType.Leader, activateTrait);
        }

        public PCTraitInstance AddTribeTrait(PCCitizenTribe tribe, string traitId, bool activateTrait = false)
        {
            return AddTrait(tribe, TribesTraits, traitId, ETraitActivatorType.Tribe, activateTrait);
        }

        public PCTraitInstance RemoveTribeTrait(PCCitizenTribe tribe, string traitId)
        {
            // Tribe traits are the only keyed source with a public removal method in this class.
            return RemoveTrait(tribe, TribesTraits, traitId);
        }

        public bool HasTrait<T>(T traitHolder, Dictionary<T, List<PCTraitInstance>> holderDictionary, string traitId) where T : ITraitHolder
        {
            // Returns false when the holder has no list yet.
            return holderDictionary.TryGetValue(traitHolder, out var traits) && traits.Exists(t => t.ID == traitId);
        }

        /// <summary>
        /// Returns null and adds nothing for an empty id or an id this holder already has. An id
        /// the manager cannot resolve also returns null and logs a warning.
        /// </summary>
        private PCTraitInstance AddTrait<T>(T traitHolder, Dictionary<T, List<PCTraitInstance>> holderDictionary, string traitId, ETraitActivatorType activatorType, bool activateTrait = false) where T : ITraitHolder
        {
            if (traitId.IsNullOrEmpty() || HasTrait(traitHolder, holderDictionary, traitId))
            {
                return null;
            }

            if (!TraitsManager.TryGetTraitById(traitId, out var trait))
            {
                Debug.LogWarning("PCTraitsHolder.AddTrait [" + traitHolder.GetId() + "]: cannot find trait with id [" + traitId + "] ");
                return null;
            }

            // The holder's list is created lazily, only once the trait has been resolved.
            if (!holderDictionary.TryGetValue(traitHolder, out var traits))
            {
                traits = new List<PCTraitInstance>();
                holderDictionary.Add(traitHolder, traits);
            }
            var traitInstance = TraitsManager.CreateTraitInstance(this, trait, activatorType, traitHolder.GetId());
            traits.Add(traitInstance);
            // Activation happens only when requested and the instance reports no parent.
            if (activateTrait && !traitInstance.HasParent())
            {
                traitInstance.Activate();
            }
            return traitInstance;
        }

        private PCTraitInstance RemoveTrait<T>(T traitHolder, Dictionary<T, List<PCTraitInstance>> holderDictionary, string traitId) where T : ITraitHolder
        {
            // Returns null for an empty id, a holder with no list, or no matching trait. The
            // holder's entry is kept even when its list ends up empty.
            if (traitId.IsNullOrEmpty() || !holderDictionary.TryGetValue(traitHolder, out var traits))
            {
                return null;
            }

            var trait = traits.Find(trait => trait.ID == traitId);
            if (trait == null)
            {
                return null;
            }

            traits.Remove(trait);
            trait.Deactivate();
            return trait;
        }
    }
}
