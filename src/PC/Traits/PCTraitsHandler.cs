/*
 * Base for trait handlers that records which trait instances currently affect an object, grouped
 * by the trait's functional type and serialized under "AT". UpdateAffectingTraits adds an instance
 * when it becomes active and removes it when it stops. The query methods read that record, with an
 * option to drop hidden traits.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    public abstract class PCTraitsHandler : VMSerializableScriptableObject
    {
        [field: SerializeField, JsonProperty(PropertyName = "AT")]
        public Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>> AffectedByTraits { get; private set; } = new Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>>();

        public bool IsAffectedByTrait(PCTraitInstance traitInstance)
        {
            // Returns false when there is no list for the trait's functional type.
            return AffectedByTraits.TryGetValue(traitInstance.FunctionalType, out var list) && list.Contains(traitInstance);
        }

        public void UpdateAffectingTraits(PCTraitInstance traitInstance, bool isActive)
        {
            // Creates the type's list even when removing, so the key stays afterwards, possibly
            // with an empty list.
            if (!AffectedByTraits.ContainsKey(traitInstance.FunctionalType))
            {
                AffectedByTraits.Add(traitInstance.FunctionalType, new List<PCTraitInstance>());
            }

            var affectedTraits = AffectedByTraits[traitInstance.FunctionalType];
            // The Contains checks keep each instance in its list at most once, and make repeated
            // add or remove calls no-ops.
            if (isActive && !affectedTraits.Contains(traitInstance))
            {
                affectedTraits.Add(traitInstance);
            }
            else
            if (!isActive && affectedTraits.Contains(traitInstance))
            {
                affectedTraits.Remove(traitInstance);
            }
        }

        public List<PCTraitInstance> GetAffectingTraitsByFunctionalType(PCDataTraitsTuple.EFunctionalType type, bool exceptHidden = false)
        {
            // Without exceptHidden, the stored list itself is returned, so a caller that edits it
            // changes the record. With exceptHidden, a filtered copy is returned.
            AffectedByTraits.TryGetValue(type, out var list);
            if (exceptHidden && list != null)
            {
                list = list.Where(t => !t.IsHidden).ToList();
            }

            // An unknown type yields a fresh empty list rather than null.
            return list ?? new List<PCTraitInstance>();
        }

        /// <summary>
        /// Concatenates the per-type results. A type repeated in types adds its traits again.
        /// </summary>
        public List<PCTraitInstance> GetAffectingTraitsByFunctionalTypes(List<PCDataTraitsTuple.EFunctionalType> types, bool exceptHidden = false)
        {
            var totalTraits = new List<PCTraitInstance>();
            foreach (var type in types)
            {
                totalTraits.AddRange(GetAffectingTraitsByFunctionalType(type, exceptHidden));
            }
            return totalTraits;
        }

        public bool IsAffectedByTraitWithFunctionalType(PCDataTraitsTuple.EFunctionalType type)
        {
            AffectedByTraits.TryGetValue(type, out var list);
            // Also returns false when the type's key exists but its list has been emptied by
            // removals.
            return !list.IsNullOrEmpty();
        }
    }
}
