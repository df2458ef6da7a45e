/*
 * Builds a runtime preset from its asset. It creates an ideology manager owned by this instance
 * and feeds it the asset's ideology tuples, converted to the tribe-data form. PullOutPresetDetails
 * filters on that manager's combination.
 */
using System.Linq;
using UnityEngine;
using IXRANEX;


namespace PC.Citizens
{
    public class PCCitizenTribePresetDetails : VMAssetInstance<PCCitizenTribePresetDetailsAsset, PCDataCitizenTribePresetDetailsTuple, PCCitizenTribePresetDetails>
    {
        [field: SerializeField]
        public PCCitizenTribeIdeologyManager TribeIdeologyManager { get; private set; }


        public override void Initialize(PCCitizenTribePresetDetailsAsset asset)
        {
            base.Initialize(asset);
            TribeIdeologyManager = GenericFactory.Create<PCCitizenTribeIdeologyManager>(this);
            
            var ideologyTuples = asset.Data.Ideologies
                .Select(ideologyTuple => PCCitizenTribePresetDetailsManager.ConvertIdeologyTuple(ideologyTuple))
                .ToArray();

            TribeIdeologyManager.InitIdeologies(ideologyTuples);
        }
    }
}
