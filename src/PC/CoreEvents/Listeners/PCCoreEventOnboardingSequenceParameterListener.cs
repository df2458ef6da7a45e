/*
 * Specializes the generic one-parameter listener for the onboarding-triggered event, which the
 * manager state raises with the step it has just made current.
 */
using IXRANEX;
using UnityEngine;
using UnityEngine.Events;
using PC.Audio;
using PC.Onboarding;

namespace PC.CoreEvents.Listeners
{
    public class PCCoreEventOnboardingSequenceParameterListener : VMEventOneParameterListener<PCOnboardingSequenceInstance, PCCoreEventOnboardingSequenceParameter, UnityEventOnboardingSequenceParameter>
    {
    }
}
