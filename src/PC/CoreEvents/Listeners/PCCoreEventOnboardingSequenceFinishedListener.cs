/*
 * Specializes the generic one-parameter listener so the onboarding-finished event asset hands its
 * PCOnboardingSequenceInstance to a serializable UnityEvent.
 */
using UnityEngine;
using PC.CoreEvents;
using IXRANEX;
using UnityEngine.Events;
using PC.Onboarding;

namespace PC.CoreEvents.Listeners
{
    public class PCCoreEventOnboardingSequenceFinishedListener : VMEventOneParameterListener<PCOnboardingSequenceInstance, PCCoreEventOnboardingSequenceFinished, UnityEventOnboardingSequenceFinished>
    {
    }
}
