/*
 * Set of onboarding sequence assets; the manager state creates one sequence and one instance per
 * asset it contains.
 */
using IXRANEX;
using UnityEngine;

namespace PC.Onboarding
{
    [CreateAssetMenu(fileName = "PCOnboardingSequenceAssetSet", menuName = "PC/Onboarding/PCOnboardingSequenceAssetSet")]
    public class PCOnboardingSequenceAssetSet : VMAssetSet<PCOnboardingSequenceAsset, PCDataOnboardingSequenceSheet, PCDataOnboardingSequenceTuple>
    {
    }
}
