/*
 * A Unity asset that holds shared audio defaults: a default 3D volume rolloff curve, the core and
 * UI events that audio listens to, lookups from integer time scale to pitch and pitch bend, and
 * the fade durations and audibility tolerance.
 */
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;
using IXRANEX;


namespace PC.Audio
{
    /// <summary>
    /// Lets designers create instances from the Unity editor's Create menu under the given path.
    /// </summary>
    [CreateAssetMenu(fileName = "AudioDefaults", menuName = "PC/Audio/AudioDefaults")]
    public class PCAudioDefaults : SerializedScriptableObject
    {
        public AnimationCurve Default3DVolumeRollfoffCurve;

        [Header("Core Events")]
        public PCCoreEventAudioClipsParameter CoreEventBuildingAmbientFocusChanged;
        public PCCoreEventAudioClipsParameter CoreEventBuildingAmbientFocusClipChanged;
        public PCCoreEventIBuildableArchetypeParameter CoreEventBuildingConstructionStarted;
        public PCCoreEventIBuildableArchetypeParameter CoreEventStructureSelected;
        public PCCoreEventStructureParameter CoreEventStructureInstanceSelected;
        public PCCoreEventStringParameter CoreEventNewPhase;

        public VMEventVoid PCUIEventStandardMouseClick;

        public Dictionary<int, float> TimeScaleToPitchBend = new Dictionary<int, float>();
        public Dictionary<int, float> TimeScaleToPitch = new Dictionary<int, float>();

        public float FocusedAmbientFadeOut = 0.1f;
        public float FocusedAmbientFadeIn = 1.5f;
        public float AudibilityFadeDuration = 1.2f;
        public float AudibilityTolerance = 0.2f;
    }
}
