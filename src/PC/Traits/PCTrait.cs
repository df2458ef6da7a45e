/*
 * Wraps a trait asset at runtime and exposes its parent trait ID, functional type and a localized
 * mechanics description. The description is translated with a parameter dictionary that is built
 * from the asset on first use and cached until ResetLocalizedParams clears it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Extensions;
using IXRANEX;

namespace PC.Traits
{
    public class PCTrait : VMAssetInstance<PCTraitAsset, PCDataTraitsTuple, PCTrait>
    {
        [JsonIgnore] private Dictionary<string, string> _LocalizedParams;

        public string ParentTraitID => Asset.Data.ParentTrait;
        /// <summary>
        /// A trait has a parent only when ParentTraitID is neither null nor empty.
        /// </summary>
        public bool HasParent() => !ParentTraitID.IsNullOrEmpty();

        public PCDataTraitsTuple.EFunctionalType FunctionalType => Asset.Data.FunctionalType;

        public string LocalizedMechDesc =>
            Asset.Data.MechDescKey.GetTranslationFromId(LocalizedParams, true);

        public Dictionary<string, string> LocalizedParams
        {
            get
            {
                if (_LocalizedParams == null)
                {
                    _LocalizedParams = Asset.GetLocalizedParams();
                }

                return _LocalizedParams;
            }
        }

        public void ResetLocalizedParams()
        {
            _LocalizedParams = null;
        }
    }
}
