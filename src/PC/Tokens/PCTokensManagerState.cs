/*
 * Holds one PCToken for each token asset, keyed by the asset's data ID and built when the manager
 * initializes this state.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Tokens
{
    public class PCTokensManagerState : VMSerializableScriptableObject
    {
        [SerializeField] Dictionary<string, PCToken> _TokenByID = null;

        public IReadOnlyDictionary<string, PCToken> TokenByID => this._TokenByID;

        public void Initialize(PCTokensManager tokensManager)
        {
            this._TokenByID = new Dictionary<string, PCToken>();

            foreach (var asset in tokensManager.TokenAssetSet.GetAssets())
            {
                PCToken token = this.GenericFactory.Create<PCToken>(this);

                token.Initialize(asset);
                // Dictionary.Add throws on a repeated asset ID, which stops initialization partway
                // through.
                this._TokenByID.Add(asset.Data.ID, token);
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            _TokenByID?.Clear();
            _TokenByID = null;
        }
    }
}
