using System;
using UnityEngine;
using IXRANEX;

namespace PC.Hyperlinks
{
    /// <summary>
    /// Resolves hyperlink assets by where they lead and passes activation requests on to whoever
    /// shows the destination.
    /// </summary>
    [CreateAssetMenu(fileName = "PCHyperlinkManager", menuName = "PC/Hyperlinks/PCHyperlinkManager")]
    public class PCHyperlinkManager : VMScriptableObject
    {
        [field: SerializeField]
        public PCHyperlinkAssetSet HyperlinkAssetSet { get; private set; }

        /// <summary>
        /// Raised for every activation request with the destination, the part of it and the IDs
        /// of the entities to show, in the order given.
        /// </summary>
        public event Action<PCDataHyperlinksTuple.EDestination, PCDataHyperlinksTuple.EChildDestination, string[]> EventCustomHyperlinkActivationRequested;

        /// <summary>
        /// Returns the first asset with both the destination and the child destination, or null
        /// when the set has none.
        /// </summary>
        public PCHyperlinkAsset GetHyperlinkAssetByDestination(PCDataHyperlinksTuple.EDestination destination, PCDataHyperlinksTuple.EChildDestination childDestination)
        {
            if (!HyperlinkAssetSet)
            {
                return null;
            }

            foreach (PCHyperlinkAsset asset in HyperlinkAssetSet.GetAssets())
            {
                if (asset != null && asset.Data.Destination == destination && asset.Data.ChildDestination == childDestination)
                {
                    return asset;
                }
            }

            return null;
        }

        /// <summary>
        /// Asks the screens to open a destination for the given entities, for example a relation
        /// between two tribes; a request nobody listens to is dropped.
        /// </summary>
        public void RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination destination, PCDataHyperlinksTuple.EChildDestination childDestination, params string[] ids)
        {
            EventCustomHyperlinkActivationRequested?.Invoke(destination, childDestination, ids);
        }
    }
}
