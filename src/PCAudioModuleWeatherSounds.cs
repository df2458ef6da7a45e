/*
 * Plays a looping rain ambience while the current day phase is marked as rainy and releases it in
 * every other phase. Initialize stores the sound manager, subscribes to the phase-change event and
 * applies the current phase straight away. Every later phase change runs the same lookup in
 * RainDuringDayPhase. A phase with no entry counts as dry, as does one set to false. Only one
 * ambient emitter is held at a time, and it is released through the stored manager.
 */
using Zenject;
using Junkhive.Audio;
using UnityEngine;
using PC;

[CreateAssetMenu(fileName = "AudioModuleWeatherSounds", menuName = "PC/Audio/AudioModuleWeatherSounds")]
public class PCAudioModuleWeatherSounds : ScriptableObject
{
    [SerializeField] private JHSoundCue RainAmbient;

    [Inject] private PCDayPhaseSettingsManager DayPhaseSettingsManager;

    private JHSoundManager JHSoundManager;

    public JHSoundManager.AudioEmitter CurrentAmbientEmitter { get; private set; }

    public void Initialize(JHSoundManager JHSoundManager)
    {
        // On a repeated Initialize, the old emitter is released through the manager that created
        // it, before that reference is overwritten.
        if (this.JHSoundManager)
        {
            ReleaseEmitter();
        }

        this.JHSoundManager = JHSoundManager;
        // Removing the handler before adding it means repeated Initialize calls leave exactly one
        // subscription.
        DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnEventPhaseChanged;
        DayPhaseSettingsManager.EventNonSerializedPhaseChanged += OnEventPhaseChanged;

        // Applies the current phase now, so rain starts at once if the phase is already rainy.
        OnEventPhaseChanged(DayPhaseSettingsManager.GetCurrentPhase());
    }

    public void ForceStop()
    {
        // Stops playback but keeps the emitter referenced; it is released only by ReleaseEmitter.
        CurrentAmbientEmitter?.ForceStop();
    }

    private void ReleaseEmitter()
    {
        if (CurrentAmbientEmitter != null)
        {
            JHSoundManager.ReleaseEmitter(CurrentAmbientEmitter);
            // Clearing the reference makes a second release call a no-op.
            CurrentAmbientEmitter = null;
        }
    }

    private void OnEventPhaseChanged(EDayPhase currentPhase)
    {
        // A phase missing from the dictionary is treated like one mapped to false.
        if (DayPhaseSettingsManager.RainDuringDayPhase.ContainsKey(currentPhase) &&
            DayPhaseSettingsManager.RainDuringDayPhase[currentPhase] == true)
        {
            PlayRainAmbient();
        }
        else
        {
            ReleaseEmitter();
        }
    }

    private void PlayRainAmbient()
    {
        if (RainAmbient == null)
        {
            Debug.LogError("RainAmbient sound cue is null!");
            return;
        }

        // Changes the cue asset itself, so the ambience keeps looping until it is released.
        if (!RainAmbient.Loop)
        {
            Debug.LogWarning("RainAmbient is not looping! Loop set to true.");
            RainAmbient.Loop = true;
        }

        // Only create a new emitter if we don't have one or it's for a different cue
        if (CurrentAmbientEmitter == null ||
            CurrentAmbientEmitter.Source == null ||
            CurrentAmbientEmitter.Cue != RainAmbient)
        {
            // Clean up existing ambient sound
            ReleaseEmitter();

            // Play new ambient sound
            CurrentAmbientEmitter = JHSoundManager.Play(RainAmbient);
        }
    }
}
