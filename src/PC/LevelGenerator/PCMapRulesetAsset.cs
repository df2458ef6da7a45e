/*
 * Holds a map ruleset's type hierarchy and rules, with older snapshots kept per revision in
 * separate trunk and non-trunk dictionaries. Both public arrays resolve through GetDataByRevision.
 * It falls back to the current Data outside play mode, for a revision of zero or less, for
 * revisions at or past the build's own, or when no snapshots exist.
 */
using PC.Citizens;
using UnityEngine;
using UnityEngine.SceneManagement;
using Nanomesh;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.LevelGenerator
{
    [CreateAssetMenu(fileName = "PCMapRuleset", menuName = "PC/Level Generator/PCMapRulesetAsset")]
    public class PCMapRulesetAsset : VMAsset<PCDataMapRulesetTuple>
    {
        [field: SerializeField] public SerializableDictionary<int, RevisionAssetData> RevisionToData { get; set; }
        [field: SerializeField] public SerializableDictionary<int, RevisionAssetData> RevisionToTrunkData { get; set; }

        [System.Serializable]
        public class RevisionAssetData
        {
            public PCDataMapRulesetTuple DataTuple;
        }

        #region Parsed data

        public string[] TypeHierarchyByRevision => GetDataByRevision().TypeHierarchy;
        public string[] RulesByRevision => GetDataByRevision().Rules;

        /// <summary>
        /// For an older save, the loop takes the first entry, then each later entry whose key is at
        /// or below the revision, and stops on an exact key. With keys enumerated as 100, 200, 300,
        /// revision 250 yields 200's tuple and revision 50 yields 100's, the first entry.
        /// </summary>
        private PCDataMapRulesetTuple GetDataByRevision()
        {
            var revision = PCGameController.loadGameRevision;
            var isTrunk = PCGameController.loadGameIsFromTrunk;
            var latestRevision = IXRANEX.BuildData.VMBuildData.Instance.RevisionNumberInteger;

            var revisionToData = isTrunk ? this.RevisionToTrunkData : this.RevisionToData;

            // If we are in a build mode and we are not loading this specific square map asset, return the default data
            if (!Application.isPlaying || revision <= 0 || revisionToData.IsNullOrEmpty() || revision >= latestRevision)
                return this.Data;

            PCDataMapRulesetTuple finalData = null;
            foreach (var kvp in revisionToData)
            {
                if (finalData == null || revision >= kvp.Key)
                {
                    finalData = kvp.Value.DataTuple;

                    if (revision == kvp.Key)
                        break;
                }
            }

            return finalData;
        }

        public enum ERuleType
        {
            Include, 
            ExcludeNearby, 
            ExcludeAllNearby
        }

        #endregion
    }
}
