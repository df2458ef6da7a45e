/*
 * Holds one experience threshold of a tribe: its value, its position, whether it was reached
 * (IsAchieved, set from outside) and whether it was spent (IsCommitted, set only by Commit).
 */
using System;
using IXRANEX;
using UnityEngine;

namespace PC.Citizens
{
    public class PCCitizenTribeExperienceTier : VMSerializableScriptableObject
    {
        [field: SerializeField] public int Tier { get; private set; }
        [field: SerializeField] public int TierIndex { get; private set; }
        [field: SerializeField] public bool IsAchieved { get; set; }
        [field: SerializeField] public bool IsCommitted { get; private set; }

        [field: SerializeField] public string[] HighNeedIds { get; private set; }
        [field: SerializeField] public string[] TraitIds { get; private set; }
        [field: SerializeField] public event Action<PCCitizenTribeExperienceTier, string> EventCommitted;

        public void Initialize(int tier, int tierIndex, string[] highNeedIds, string[] traitIds)
        {
            Tier = tier;
            TierIndex = tierIndex;
            // Null high-need ids become an empty array, while traitIds are stored exactly as
            // passed.
            HighNeedIds = highNeedIds ?? Array.Empty<string>();
            TraitIds = traitIds;
        }

        public void Commit(string skillIdToLvlUp)
        {
            // IsCommitted is set before the event fires, so handlers that look for uncommitted
            // tiers already skip this one. Commit checks neither IsAchieved nor an earlier commit,
            // and each call raises the event.
            IsCommitted = true;
            EventCommitted?.Invoke(this, skillIdToLvlUp);
        }
    }
}
