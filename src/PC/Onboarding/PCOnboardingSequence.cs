/*
 * Runtime wrapper around one onboarding sequence asset: the manager state creates one per asset,
 * and each property reads straight from Asset.Data, so values follow whatever the asset currently
 * holds.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Onboarding
{
    public class PCOnboardingSequence : VMAssetInstance<PCOnboardingSequenceAsset, PCDataOnboardingSequenceTuple, PCOnboardingSequence>
    {
        /// <summary>
        /// Filled only through RegisterNewInstance; entries are appended with no duplicate check.
        /// </summary>
        [SerializeField]
        private List<PCOnboardingSequenceInstance> Instaces = new List<PCOnboardingSequenceInstance>();

        /// <summary>
        /// Every property dereferences Asset, so it is usable only after the manager state has
        /// called Initialize with an asset.
        /// </summary>
        public string TitleKey
        {
            get
            {
                return Asset.Data.TitleKey;
            }
        }

        public string DescriptionKey
        {
            get
            {
                return Asset.Data.DescriptionKey;
            }
        }

        public bool HasOkButton
        {
            get
            {
                return Asset.Data.HasOkButton;
            }
        }

        public string ID
        {
            get
            {
                return Asset.Data.ID;
            }
        }

        public string UIElementID
        {
            get
            {
                return Asset.Data.UIElementID;
            }
        }

        public string UIElementToCloseID
        {
            get
            {
                return Asset.Data.UIElementToCloseID;
            }
        }

        public void RegisterNewInstance(PCOnboardingSequenceInstance newInstace)
        {
            Instaces.Add(newInstace);
        }
    }
}
