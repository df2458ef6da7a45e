/*
 * Concrete, serializable UnityEvent subclass with a PCOnboardingSequenceInstance argument, used as
 * the response type of the onboarding-triggered listener.
 */
using PC.Onboarding;
using UnityEngine;
using UnityEngine.Events;
using IXRANEX;

namespace PC.CoreEvents.Listeners
{
    [System.Serializable]
    [JsonIgnoreSerialization]
    public class UnityEventOnboardingSequenceParameter : UnityEvent<PCOnboardingSequenceInstance>
    {
    }
}
