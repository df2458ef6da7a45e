/*
 * A scriptable manager that owns the token asset set, sets up its state, and reloads token data
 * from worksheets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.Tokens
{
    [CreateAssetMenu(fileName = nameof(PCTokensManager), menuName = "PC/Tokens/PCTokensManager")]
    public class PCTokensManager : PCManagerWithState<PCTokensManagerState>, IModableManager
    {
        [SerializeField] public PCTokenAssetSet TokenAssetSet { get; private set; }

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new(){TokenAssetSet};
        }

        /// <summary>
        /// The parent is set before the state is initialized from this manager's asset set.
        /// </summary>
        public void Initialize(VMScriptableObject parent)
        {
            this.SetParent(parent);
            this.GetState().Initialize(this);
        }

        public void RefreshTokens()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(TokenAssetSet.Data.WorksheetName));
        }

        /// <summary>
        /// Effects are parsed again for each asset only when the set exists, ShouldRefreshAssetSet
        /// accepts the worksheet name, and the data refresh succeeds. The success message is logged
        /// once per asset.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (TokenAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, TokenAssetSet.Data.WorksheetName, out var isAdditive)
                              && TokenAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
            {
                foreach (var asset in TokenAssetSet.GetAssets())
                {
                    asset.ParseEffects();
                    Debug.Log("PCTokensManager.RefreshTokens: Refresh successful!!!");
                }
            }
        }
    }
}
