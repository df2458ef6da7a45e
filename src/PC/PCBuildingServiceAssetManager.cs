/*
 * Serialized holder of the building service asset set and the electricity service asset. It
 * refreshes the set and looks up its assets.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuildingServiceAssetManager", menuName = "PC/BuildingServiceAssetManager")]
    public class PCBuildingServiceAssetManager : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCBuildingServiceAssetSet ServiceAssetSet { get; private set; }

        [field: SerializeField]
        public PCBuildingServiceAsset ElectricityService { get; private set; }


        public void RefreshAssets(bool isAdditive = false)
        {
            ServiceAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive);
        }

        /// <summary>
        /// Searches the set's assets linearly for a matching data ID, returning the first match or
        /// null if none matches.
        /// </summary>
        public PCBuildingServiceAsset GetService(string serviceId)
        {
            return ServiceAssetSet.GetAssets().FirstOrDefault(asset => asset.Data.ID == serviceId);
        }

        public List<PCBuildingServiceAsset> GetAssets()
        {
            return ServiceAssetSet.GetAssets();
        }
    }
}
