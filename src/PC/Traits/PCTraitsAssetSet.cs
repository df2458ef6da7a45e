/*
 * Trait asset set whose refresh runs the base data refresh and then has every asset parse its
 * localization parameters with the shared parser, handling unlock-content traits last.
 */
using System;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    [CreateAssetMenu(fileName = "PCTraitsAssetSet", menuName = "PC/Traits/TraitsAssetSet")]
    public class PCTraitsAssetSet : VMAssetSet<PCTraitAsset, PCDataTraitsSheet, PCDataTraitsTuple>
    {
        [SerializeField]
        private PCTraitsLocParamsParser ParamsParser;

        public virtual bool RefreshDataSetWithAssets(bool isAdditive, Func<PCDataTraitsTuple, string> getPath = null)
        {
            // Argument order differs from this method's own: the base call takes getPath, null,
            // isAdditive. A failed base refresh returns false before any parsing happens.
            if (!base.RefreshDataSetWithAssets(getPath, null, isAdditive))
            {
                return false;
            }


            var assets = GetAssets();
            // Ordering by a bool key puts false before true, and OrderBy is stable. So [UnlockA,
            // ModB, UnlockC] is parsed as ModB, UnlockA, UnlockC.
            foreach (var asset in assets.OrderBy(a=>a.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.UnlockContent))
            {
                asset.ParseLocDocValues(ParamsParser);
            }
            return true;
        }
    }
}
