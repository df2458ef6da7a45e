/*
 * Plays UI sounds for two building events: a blueprint sound, chosen by name, when construction
 * starts, and a selection sound when a structure is selected. Initialize stores the manager and
 * sound manager and subscribes to both events through the shared audio defaults. Each sound played
 * is then reported to the manager's debug list of UI sounds.
 */
using System.Collections.Generic;
using Junkhive.Audio;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModuleBuildingSounds", menuName = "PC/Audio/AudioModuleBuildingSounds")]
    public class PCAudioModuleBuildingSounds : SerializedScriptableObject
    {
        [SerializeField] private List<JHSoundCue> BuildingBlueprintCues;
        [SerializeField] private PCAudioDefaults AudioDefaults;
        [SerializeField] private JHSoundCue BuildingSelectionDefaultCue;
        [SerializeField] private JHSoundCue BuildingSelectionDerelictCue;
        public AudioClip BuildingConstructionFinishedAmbClip;
        
        private PCAudioManager AudioManager;
        private JHSoundManager JHSoundManager;

        /// <summary>
        /// Unsubscribing before subscribing keeps one handler per event when Initialize runs again,
        /// as it does from both the injection hook and LaunchAudio.
        /// </summary>
        public void Initialize(PCAudioManager audioManager, JHSoundManager JHSoundManager)
        {
            AudioManager = audioManager;
            this.JHSoundManager = JHSoundManager;
            
            AudioDefaults.CoreEventBuildingConstructionStarted.Event -= PlayBuildingBlueprintSound;
            AudioDefaults.CoreEventBuildingConstructionStarted.Event += PlayBuildingBlueprintSound;
            AudioDefaults.CoreEventStructureInstanceSelected.Event -= PlayBuildingSelectionSound;
            AudioDefaults.CoreEventStructureInstanceSelected.Event += PlayBuildingSelectionSound;
        }

        /// <summary>
        /// Logs and plays nothing when the archetype is null, names no sound, or names one that is
        /// not among the configured blueprint cues.
        /// </summary>
        private void PlayBuildingBlueprintSound(IBuildableArchetype buildableArchetype)
        {
            if (buildableArchetype == null)
            {
                Debug.LogError("Constructed IBuildableArchetype is null!");
                return;
            }
            var blueprintSoundName = buildableArchetype.GetBlueprintSoundName();
            if (blueprintSoundName.IsNullOrEmpty())
            {
                Debug.LogWarning($"IBuildableArchetype {buildableArchetype.GetName()} has no blueprint sound assigned.");
                return;
            }
            // Matches by asset name and takes the first cue with that name.
            JHSoundCue cueToPlay = BuildingBlueprintCues.Find(cue => cue.name == blueprintSoundName);
            if (cueToPlay == null)
            {
                Debug.LogWarning($"Could not find IBuildableArchetype blueprint sound with name: {blueprintSoundName}!");
                return;
            }
            JHSoundManager.Play(cueToPlay);
            AudioManager.AddCurrentlyPlayedUISound("Building construction started", cueToPlay);
        }

        /// <summary>
        /// Chooses the cue in this order: no structure plays the standard mouse click; a structure
        /// whose content is a PCConstructionCommand plays nothing; a derelict building uses the
        /// derelict cue; a building with no category asset uses the default cue; otherwise the
        /// category's own selection cue is used. If the category has none, the cue stays null and
        /// is still passed on.
        /// </summary>
        private void PlayBuildingSelectionSound(PCStructureInstance structureInstance)
        {
            // Unity's bool test also treats a destroyed structure as absent.
            if (!structureInstance)
            {
                AudioDefaults.PCUIEventStandardMouseClick.Invoke();
                return;
            }
            if (structureInstance.GetStructureContent() is PCConstructionCommand)
            {
                return;
            }
            var buildableArchetype = structureInstance.GetBuildableArchetype();
            if (buildableArchetype == null)
            {
                Debug.LogError("Selected IBuildableArchetype is null!");
                return;
            }

            JHSoundCue soundCueToPlay = null;
            var buildingCategoryAsset = buildableArchetype.GetBuildingCategory();
            if (buildableArchetype is PCBuilding building && building.IsDerelict)
            {
                soundCueToPlay = BuildingSelectionDerelictCue;
            } 
            else if (!buildingCategoryAsset)
            {
                soundCueToPlay = BuildingSelectionDefaultCue;
            }
            else if (buildingCategoryAsset.BuildingSelectionSoundCue)
            {
                soundCueToPlay = buildingCategoryAsset.BuildingSelectionSoundCue;
            }
            JHSoundManager.Play(soundCueToPlay);
            AudioManager.AddCurrentlyPlayedUISound("Building selected", soundCueToPlay);
        }
    }
}
