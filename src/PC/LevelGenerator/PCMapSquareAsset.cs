/*
 * Describes one map square: a serialized size and scene references alongside sheet data whose
 * size, types, tags and in-game flag are resolved for the save being loaded. Snapshots are chosen
 * as in the ruleset asset, with the load flag picking the trunk or non-trunk dictionary. The
 * decoration, terrain and duplication flags all derive from those resolved tags.
 */
using System.Linq;
using PC.Citizens;
using UnityEngine;
using UnityEngine.SceneManagement;
using Nanomesh;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.LevelGenerator
{
    [CreateAssetMenu(fileName = "PCMapSquare", menuName = "PC/Level Generator/PCMapSquareAsset")]
    public class PCMapSquareAsset : VMAsset<PCDataMapSquaresTuple>
    {
        [field: SerializeField] public SerializableDictionary<int, RevisionAssetData> RevisionToData { get; set; }
        [field: SerializeField] public SerializableDictionary<int, RevisionAssetData> RevisionToTrunkData { get; set; }

        [System.Serializable]
        public class RevisionAssetData
        {
            public PCDataMapSquaresTuple DataTuple;
        }

        [field: SerializeField] private string LastAssignedSceneAssetPath { get; set; } = "";
        
        [field: SerializeField] private Object AssignedSceneAsset { get; set; }
        [field: System.NonSerialized] private Object AssignedSceneAsset_NonSerialized { get; set; }
        
        /// <summary>
        /// Defaults to one by one and is separate from SizeByRevision, which reads the resolved
        /// data tuple.
        /// </summary>
        [field: SerializeField] public Vector2Int Size { get; private set; } = Vector2Int.one;

        #region Parsed data

        public Vector2Int SizeByRevision => GetDataByRevision().Size;
        public string[] TypeByRevision => GetDataByRevision().Type;
        public string[] TagByRevision => GetDataByRevision().Tag;
        public bool ActiveInGameByRevision => GetDataByRevision().ActiveInGame;

        /// <summary>
        /// The fallbacks are the same as for rulesets. Otherwise, with keys enumerated 10, 20, 30,
        /// revision 25 returns 20's tuple, revision 5 the first entry's, and revision 20 stops at
        /// its exact match.
        /// </summary>
        private PCDataMapSquaresTuple GetDataByRevision()
        {
            var revision = PCGameController.loadGameRevision;
            var isTrunk = PCGameController.loadGameIsFromTrunk;
            var latestRevision = IXRANEX.BuildData.VMBuildData.Instance.RevisionNumberInteger;
            
            var revisionToData = isTrunk ? this.RevisionToTrunkData : this.RevisionToData;
            // If we are in a build mode and we are not loading this specific square map asset, return the default data
            if (!Application.isPlaying || revision <= 0 || revisionToData.IsNullOrEmpty() || revision >= latestRevision)
                return this.Data;

            PCDataMapSquaresTuple finalData = null;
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

        /// <summary>
        /// Looks at the current Data and the non-trunk snapshots only, whatever the load flag says.
        /// </summary>
        public bool ActiveInGameAtAll => Data.ActiveInGame || RevisionToData.Any(data => data.Value.DataTuple.ActiveInGame);
        /// <summary>
        /// string.Contains is an ordinal, case-sensitive substring test, so a tag like "DECO_ROCK"
        /// counts and "deco" does not.
        /// </summary>
        public bool HasDecorationTag => TagByRevision.Any(t => t.Contains("DECO"));
        public bool ShouldHaveTerrain => !HasDecorationTag;
        public bool CanBeDuplicated => HasDecorationTag;

        #endregion
    }
}
