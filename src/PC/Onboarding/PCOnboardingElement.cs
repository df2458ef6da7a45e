/*
 * Scene marker found by the manager state, which matches ElementID against a sequence's element,
 * closing and arrow-override IDs; other fields are plain settings.
 */
using DG.Tweening;
using PC.CoreEvents.Listeners;
using PC.UI;
using UnityEngine;

namespace PC.Onboarding
{
    public class PCOnboardingElement : MonoBehaviour
    {
        public string ElementID;

        public EOnboardingArrowPosition ArrowPosition;

        public EOnboardingWorldViewActivation WorldViewActivation;

        public EOnboardingWorldViewObjectsType WorldViewObjectsType;

        public bool ArrowEnabled = true;
    }
}
