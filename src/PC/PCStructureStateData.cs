/*
 * Display data for one structure state: name key, icon, icon colour and whether it counts as a
 * warning. It also declares the StructureState enum naming every state that structures can show.
 * The localized name is looked up from the key on first request and then cached.
 */
using System;
using PC.Extensions;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [Serializable, JsonIgnoreSerialization]
    public class PCStructureStateData
    {
        /// <summary>
        /// Members have implicit values counting up from 0 in this order, so inserting one shifts
        /// the numbers of every member after it.
        /// </summary>
        public enum StructureState
        {
            NoWarehouse,
            NoScavengers,
            NoBuilders,
            NoPorters,
            NoWorkforce,
            NoMaterials,
            FullHeap,
            EmptyDeposit,
            SickCitizen,
            DeadCitizen,
            NotConnectedBridge,
            InactiveCluster,
            NoSupply,
            WorkloadMedium,
            WorkloadHigh,
            RationsWarning,
            StockTravelersLimit,
            StockResourcesLimit,
            GlobalStockResourcesLimit,
            LowDeposit,
            NoDeposit,
            NoWarehouseForDepositGroup,
            NoMaterialsLastCycle,
            LongPathFromResidence,
            FarFromWarehouse,
            UnreachableArea,
            UnreachableAreaForDepositGroup
        }
        

        [SerializeField] private string _NameKey;
        [SerializeField] private Sprite _Icon;
        /// <summary>
        /// Defaults to opaque white, and states default to being warnings unless set otherwise.
        /// </summary>
        [SerializeField] private Color _IconColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private bool _IsWarning = true;

        private string CachedLocalizedName = "";
        
        public string NameKey => _NameKey;
        public Sprite Icon => _Icon;
        public Color IconColor => _IconColor;
        public bool IsWarning => _IsWarning;

        /// <summary>
        /// Looks up the translation only while the cache is empty. If the lookup returns an empty
        /// string, it is repeated on every call.
        /// </summary>
        public string GetCachedLocalizedName()
        {
            if (CachedLocalizedName.IsNullOrEmpty())
            {
                CachedLocalizedName = NameKey.GetTranslationFromId();
            }

            return CachedLocalizedName;
        }
    }
}
