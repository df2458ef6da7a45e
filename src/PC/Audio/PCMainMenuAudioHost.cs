/*
 * Hosts main menu audio at runtime. It owns a child holder for UI emitters, and fades the music
 * source to silence over two seconds before stopping it.
 */
using UnityEngine;

namespace PC.Audio
{
    public class PCMainMenuAudioHost : MonoBehaviour
    {
        public AudioSource AudioSource;
        public Transform UIEmittersParent;

        public void Initialize(AudioSource src)
        {
            UIEmittersParent = new GameObject($"UIEmitter Holder").transform;
            UIEmittersParent.transform.parent = transform;
            AudioSource = src;
        }
        
        public void FadeOutMusic()
        {
            float FadeOutTime = 2f;
            // Tweens from the current volume and ignores timeScale, so the fade runs even while
            // the game is paused.
            LeanTween.value(AudioSource.volume, 0f, FadeOutTime).setOnUpdate(delegate(float vol)
            {
                AudioSource.volume = vol;
            }).setOnComplete(OnComplete).setIgnoreTimeScale(true);
        }

        private void OnComplete()
        {
            AudioSource.Stop();
        }
    }
}
