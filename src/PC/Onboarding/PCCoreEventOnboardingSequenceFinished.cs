/*
 * Event asset raised by the manager state with the current step once its chain has no unshown next
 * step.
 */
using UnityEngine.Events;
using UnityEngine;
using IXRANEX;

namespace PC.Onboarding
{
    [CreateAssetMenu(fileName = "PCEventOnboardingSequenceFinished", menuName = "PC/CoreEvents/OnboardingSequenceFinished")]
    [JsonIgnoreSerialization]
    public class PCCoreEventOnboardingSequenceFinished : VMEventOneParameter<PCOnboardingSequenceInstance>
    {
    }
}
