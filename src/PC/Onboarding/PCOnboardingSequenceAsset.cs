/*
 * Sequence data asset holding one PCDataOnboardingSequenceTuple, created from the PC/Onboarding
 * menu.
 */
using IXRANEX;
using UnityEngine;

namespace PC.Onboarding
{
    [CreateAssetMenu(fileName = "PCOnboardingSequence", menuName = "PC/Onboarding/PCOnboardingSequenceAsset")]
    public class PCOnboardingSequenceAsset : VMAsset<PCDataOnboardingSequenceTuple>
    {

    }
}
