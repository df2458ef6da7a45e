/*
 * Editor-tuned blur settings: fade-in durations for screenshot and camera blur, the camera blur
 * fade-out, and the blur strength, with the initializers as defaults.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "BlurVisualDefinition", menuName = "PC/VisualDefinitions/BlurVisualDefinition")]
    public class PCUIBlurVisualDefinition : SerializedScriptableObject
    {
        public  float ScreenshotBlurFadeInDuration = 0.4f;
        public  float CameraBlurFadeInDuration = 0.5f;
        public  float CameraBlurFadeOutDuration = 0.5f;
        public  float BlurStrength = 3.5f;
    }
}
