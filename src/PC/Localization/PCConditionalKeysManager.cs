/*
 * Owns the conditional keys asset set and a PCConditionalKeysManagerState runtime state.
 * Initialize hands the set to the state so it can group keys, and both translation methods forward
 * to the state. Refresh reloads the set from its worksheet, then reparses each asset's conditions
 * and validates its dependency string against the number of parsed conditions.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.Localization
{
    [UnityEngine.CreateAssetMenu(fileName = "PCConditionalKeysManager", menuName = "PC/Localization/PCConditionalKeysManager")]
    public class PCConditionalKeysManager : PCManagerWithState<PCConditionalKeysManagerState>, IModableManager
    {
        [SerializeField] private PCConditionalKeysAssetSet ConditionalKeysAssetSet;
        public PCConditionalKeysAssetSet ConditionalKeysSet => ConditionalKeysAssetSet;

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { ConditionalKeysSet };
        }

        public void Initialize()
        {
            RuntimeState.Initialize(ConditionalKeysAssetSet);
        }

        public string NextTranslationForLeaderCommentFromId(string id, out PCConditionalKey selectedKey, PCCitizenLeader leader, IConditionContext context = null, Dictionary<string, string> parameters = null)
        {
            return GetState().NextTranslationForLeaderCommentFromId(id, out selectedKey, leader, context, parameters);
        }
        
        public string NextTranslationFromId(string id, out PCConditionalKey selectedKey, IConditionContext context = null, PCConditionDefaultContext preSetContext = null, Dictionary<string, string> parameters = null)
        {
            return GetState().NextTranslationFromId(id, out selectedKey, context, preSetContext, parameters);
        }
        
        public void Refresh()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(new[] { ConditionalKeysAssetSet.Data.WorksheetName }));
        }
        
        /// <summary>
        /// The asset refresh runs only when the set exists and ShouldRefreshAssetSet accepts its
        /// worksheet name. The else branch logs the same message both when the set is missing and
        /// when the check declines. The parse loop below runs whatever the refresh outcome.
        /// </summary>
        public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (ConditionalKeysAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ConditionalKeysAssetSet.Data.WorksheetName, out var isAdditive))
            {
                if(ConditionalKeysAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
                    Debug.Log("Refresh successful!!!");
            }
            else
            {
                Debug.LogError("AssetSet is null");
            }
            
            
            foreach (var conditionalKey in ConditionalKeysAssetSet.GetAssets())
            { 
                // A failure on one asset is logged with its ID, and the loop moves on to the next
                // asset.
                try
                {
                    conditionalKey.ParseConditions();
                    PCConditionManager.CheckIfDependenciesIsCorrect(conditionalKey.Data.Dependencies, conditionalKey.ConditionDescriptions.Count, conditionalKey.Data.ID);
                }
                catch (System.Exception)
                {
                    Debug.LogError("Incorrect data for conditional key " + conditionalKey.Data.ID);
                }
            }
        }
    }
}
