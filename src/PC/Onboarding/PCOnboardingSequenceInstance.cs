/*
 * Per-run state of one onboarding step: it points to its PCOnboardingSequence for data, links to
 * the previous and next steps of its chain, and records whether it was shown and which scene
 * elements it resolved. The manager state calls Initialize, links chains through NextSequence and
 * PrevSequence, and fills the element fields and IsShown when it triggers the step; forwarding
 * properties need Initialize first.
 */
using PC.UI;
using UnityEngine;
using IXRANEX;

namespace PC.Onboarding
{
    public class PCOnboardingSequenceInstance : VMSerializableScriptableObject
    {
        /// <summary>
        /// Serialized through its backing field; written only by Initialize.
        /// </summary>
        [field: SerializeField]
        public PCOnboardingSequence OnboardingSequence { get; private set; }

        /// <summary>
        /// Filled by TriggerSequence; OnboardingElement stays null when the sequence names no UI
        /// element, and the others stay null when their IDs are empty.
        /// </summary>
        public PCOnboardingElement OnboardingElement;
        public PCOnboardingElement ClosingOnboardingElement;
        public PCOnboardingElement PrimaryArrowOverride;
        public PCOnboardingElement SecondaryArrowOverride;

        public string TitleKey
        {
            get
            {
                return OnboardingSequence.TitleKey;
            }
        }

        public string DescriptionKey
        {
            get
            {
                return OnboardingSequence.DescriptionKey;
            }
        }

        public bool HasOkButton
        {
            get
            {
                return OnboardingSequence.HasOkButton;
            }
        }

        public string ID
        {
            get
            {
                return OnboardingSequence.ID;
            }
        }

        public string UIElementID
        {
            get
            {
                return OnboardingSequence.UIElementID;
            }
        }

        public string UIElementToCloseID
        {
            get
            {
                return OnboardingSequence.UIElementToCloseID;
            }
        }

        /// <summary>
        /// Read from the asset data directly, as the sequence wrapper exposes no such property.
        /// </summary>
        public string UIElementArrowOverride
        {
            get
            {
                return OnboardingSequence.Asset.Data.UIElementArrowPositionOverride;
            }
        }

        public string UIElementSecondaryArrowOverride
        {
            get
            {
                return OnboardingSequence.Asset.Data.UIElementSecondaryArrowPositionOverride;
            }
        }

        /// <summary>
        /// Written only by the NextSequence setter, as the accepted next instance's Index plus one
        /// at that moment.
        /// </summary>
        [SerializeField]
        private int _Index;
        public int Index
        {
            get
            {
                return _Index;
            }
        }

        [SerializeField]
        private int _Count;
        [SerializeField]
        private bool _IsShown;

        public bool IsShown
        {
            get
            {
                return _IsShown;
            }
            set
            {
                _IsShown = value;
            }
        }

        /// <summary>
        /// True for every sequence except the one whose ID is the camera-movement key.
        /// </summary>
        public bool LockCamera
        {
            get
            {
                return ID != OnboardingStaticKeys.EStartingIDKeyToString(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Camera_Movement);
            }
        }

        [SerializeField]
        private PCOnboardingSequenceInstance _NextSequence;

        public PCOnboardingSequenceInstance NextSequence
        {
            get
            {
                return _NextSequence;
            }
            // Accepted only when this step's NextSequenceId equals the value's ID; otherwise the
            // assignment is silently ignored. The value must not be null, since its data is read
            // before the check.
            set
            {
                if (OnboardingSequence.Asset.Data.NextSequenceId == value.OnboardingSequence.Asset.Data.ID)
                {
                    _NextSequence = value;
                    _Index = value.Index + 1;
                }
            }
        }

        [SerializeField]
        private PCOnboardingSequenceInstance _PrevSequence;

        public PCOnboardingSequenceInstance PrevSequence
        {
            get
            {
                return this._PrevSequence;
            }
            // Mirror check: accepted only when the value's NextSequenceId names this step; a
            // mismatch keeps the old link, and null is not allowed.
            set
            {
                if (value.OnboardingSequence.Asset.Data.NextSequenceId == OnboardingSequence.Asset.Data.ID)
                {
                    this._PrevSequence = value;
                }
            }
        }

        /// <summary>
        /// Resets IsShown but leaves chain links and resolved elements untouched.
        /// </summary>
        public void Initialize(PCOnboardingSequence onboardingSequence)
        {
            OnboardingSequence = onboardingSequence;
            _IsShown = false;
        }
    }
}
