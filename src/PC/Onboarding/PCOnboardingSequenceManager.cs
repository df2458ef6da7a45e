/*
 * Manager asset that owns the onboarding sequence asset set and the two core events the runtime
 * state raises when a step is triggered or a chain finishes. Initialize hands the set to the
 * runtime state, which builds the sequence chains; Refresh reloads the set's data from its
 * worksheet for modding.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Onboarding
{
    [CreateAssetMenu(fileName = "PCOnboardingSequenceManager", menuName = "PC/Onboarding/SequenceManager")]
    public class PCOnboardingSequenceManager : PCManagerWithState<PCOnboardingSequenceManagerState>, IModableManager
    {
        [SerializeField] private PCOnboardingSequenceAssetSet OnboardingSequenceAssetSet;
        public PCOnboardingSequenceAssetSet OnboardingSequenceSet { get { return OnboardingSequenceAssetSet; } }
        public PCCoreEventOnboardingSequenceParameter EventOnboardingSequenceTriggered;
        public PCCoreEventOnboardingSequenceFinished EventOnboardingSequenceFinished;

        #region IModableManager
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { OnboardingSequenceSet };
        }

        public void Initialize()
        {
            RuntimeState.Initialize(OnboardingSequenceAssetSet);
        }
        #endregion

        #region ModdingFunctionality
        public void Refresh()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(new string[] { OnboardingSequenceAssetSet.Data.WorksheetName }));
        }

        public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            bool additive;
            // Skips when no asset set is assigned or ShouldRefreshAssetSet rejects the worksheet;
            // that call also decides whether loading is additive.
            if (OnboardingSequenceAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, OnboardingSequenceAssetSet.Data.WorksheetName, out additive))
            {
                // Only a successful refresh is logged; sequences the runtime state built earlier
                // are not rebuilt here.
                if (OnboardingSequenceAssetSet.RefreshDataSetWithAssets(null, null, additive))
                {
                    Debug.Log("Refresh successful!!!");
                }
            }
        }
        #endregion
    }
}
