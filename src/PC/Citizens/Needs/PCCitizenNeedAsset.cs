/*
 * Need definition over sheet data, with an icon lookup that prefers a mod sprite keyed by the need
 * ID over the serialized icon, a health-need test, and a priority-sorted threshold cache.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using IXRANEX;
using PC.Mods;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = "PCCitizenNeed", menuName = "PC/CitizenNeedAsset")]
    public class PCCitizenNeedAsset : VMAsset<PCDataNeedsWorkplaceSheetTuple>
    {
        public const string HealthNeedID = "HealthNeed";

        [SerializeField] Sprite Icon
        {
            get;
            set;
        }

        public Sprite GetIcon => PC.Mods.PCModsManager.TryGetSprite(Data.ID, out Sprite tilemap) ? tilemap : Icon;

        public bool IsHealthNeed => Data.ID == HealthNeedID;

        public List<PCDataNeedsWorkplaceSheetTuple.ActivityThresholdTuple> ActivityThresholdsByPriority { get; private set; }

        /// <summary>
        /// Must run before ActivityThresholdsByPriority is read, otherwise that list is null. It
        /// sorts by Item4 descending, e.g. 5, 3, 1.
        /// </summary>
        public void RefreshCachedData()
        {
            ActivityThresholdsByPriority = Data.ActivityThreshold.OrderByDescending(t => t.Item4).ToList();
        }
    }
}
