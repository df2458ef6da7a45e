/*
 * Editor-created manager that owns the leader comment asset set and initializes its runtime state
 * from those assets. Initialize passes every asset in the set to the state. A refresh reloads the
 * set from its worksheet when the requested file list includes it, then parses each asset's
 * conditions again.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenLeadersCommentsManager", menuName = "PC/CitizenLeadersComments Manager")]
    public class PCCitizenLeadersCommentsManager : PCManagerWithState<PCCitizenLeadersCommentsManagerState>, IModableManager
    {
        [SerializeField] private PCCitizenLeadersCommentsAssetSet LeadersCommentsAssetSet;

        public PCCitizenLeadersCommentsAssetSet LeadersCommentsSet => LeadersCommentsAssetSet;

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>()
            {
                LeadersCommentsAssetSet
            };
        }

        public void Initialize()
        {
            GetState().Initialize(LeadersCommentsAssetSet.GetAssets());
        }
        
        public void RefreshCommentsAssets() => RefreshAssetSet(GetDefaultRefreshTuple(LeadersCommentsAssetSet.Data.WorksheetName));

        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            // Nothing happens unless the set exists and ShouldRefreshAssetSet matches the set's
            // worksheet name; the additive flag it reports is passed on to the reload.
            if (LeadersCommentsAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, LeadersCommentsAssetSet.Data.WorksheetName, out bool isAdditive))
            {
                if (LeadersCommentsAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                {
                    // Conditions are parsed again only after a successful reload, so each asset's
                    // parsed conditions follow its newly loaded data.
                    foreach (PCCitizenLeaderCommentAsset comment in LeadersCommentsAssetSet.GetAssets())
                    {
                        comment.ParseConditions();
                    }
                    Debug.Log("Refresh successful!!!");
                }
            }
        }
    }
}
