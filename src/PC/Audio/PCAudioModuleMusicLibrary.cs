/*
 * Picks music cues for the music system: ambient tracks come from a table keyed by mood and level,
 * one-shot tracks are looked up by name, and story-complete tracks play after the story ends.
 * Ambient and story-complete cues are drawn at random without repeats from runtime sets, which are
 * rebuilt or refilled as they run out. Initialize must run before any getter, because
 * GetAmbientMusicCue and GetOneShotMusicCue read the tech level and mood from the music system
 * passed in.
 */
using Junkhive.Audio;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace PC.Audio
{
    [CreateAssetMenu(fileName = "AudioModuleMusicLibrary", menuName = "PC/Audio/AudioModuleMusicLibrary")]
    public class PCAudioModuleMusicLibrary : SerializedScriptableObject
    {
        /// <summary>
        /// Keyed by mood, then by ambient level. Each inner list is copied into the runtime cache
        /// and is used again to refill it.
        /// </summary>
        [SerializeField]
        private Dictionary<EMusicMood, Dictionary<int, List<JHSoundCue> >> AmbientMusic = new Dictionary<EMusicMood, Dictionary<int, List<JHSoundCue>>>();
        /// <summary>
        /// For each advancement level, the percent chances of drawing ambient level 1, 2 and 3,
        /// which DrawAmbientLvl reads as running totals.
        /// </summary>
        [SerializeField]
        private Dictionary<int, (int, int, int) > AmbientLvlChances = new Dictionary<int, (int, int, int)>();
        [SerializeField]
        private Dictionary<EMusicArtist, List<JHSoundCue> > OneShotMusic = new Dictionary<EMusicArtist, List<JHSoundCue>>();
        [SerializeField]
        private List<JHSoundCue> StoryCompleteMusic = new List<JHSoundCue>();

        PCAudioModuleMusicSystem MusicSystem;
        private HashSet<JHSoundCue> RuntimeOneShotCues = new HashSet<JHSoundCue>();

        // Story complete
        private HashSet<JHSoundCue> RuntimeStoryCompleteCues = new HashSet<JHSoundCue>();

        // Ambient cache
        [JsonIgnore]
        private Dictionary<int, HashSet<JHSoundCue>> RuntimeAmbientCues;
        private int LastTechTreeAdvancementLvl;
        private EMusicMood LastMusicMood = EMusicMood.None;

        public void Initialize(PCAudioModuleMusicSystem musicSystem)
        {
            MusicSystem = musicSystem;

            // All artists' one-shot cues are merged into one set, so a lookup by name searches
            // every artist.
            RuntimeOneShotCues = new HashSet<JHSoundCue>(OneShotMusic.SelectMany(kvp => kvp.Value));
            LastTechTreeAdvancementLvl = 0;
            LastMusicMood = EMusicMood.None;
        }

        public JHSoundCue GetAmbientMusicCue()
        {
            JHSoundCue cue = null;

            // Story-complete cues take priority and are handed out one per call until the set is
            // used up; after that, ambient picking resumes.
            if (!RuntimeStoryCompleteCues.IsNullOrEmpty())
            {
                cue = RuntimeStoryCompleteCues.GetRandomElement();
                RuntimeStoryCompleteCues.Remove(cue);
                return cue;
            }

            var lvl = MusicSystem.GetCurrentTechTreeAdvancementLevel();
            var mood = MusicSystem.CurrentMusicMood;

            // The cache is rebuilt on first use and whenever the advancement level or mood differs
            // from the one it was built for. A rebuild also restores every level's full set.
            if (RuntimeAmbientCues.IsNullOrEmpty() || LastTechTreeAdvancementLvl != lvl || LastMusicMood != mood)
            {
                RuntimeAmbientCues = new Dictionary<int, HashSet<JHSoundCue>>();

                var collection = GetMoodAmbCollection(mood);
                if (collection.IsNullOrEmpty())
                {
                    Debug.LogWarningFormat("Could not find music cue with given mood type: {0}!", mood.ToString());
                    // The cache stays empty and the last level and mood stay unchanged here, so
                    // the next call tries the rebuild again.
                    return null;
                }

                foreach (var item in collection)
                {
                    RuntimeAmbientCues.Add(item.Key, new HashSet<JHSoundCue>(item.Value));
                }

                LastTechTreeAdvancementLvl = lvl;
                LastMusicMood = mood;
            }

            // The drawn level may differ from the current one. If it has no entry for this mood, a
            // warning is logged and null is returned.
            var drawnLvl = DrawAmbientLvl(lvl);

            if (RuntimeAmbientCues.TryGetValue(drawnLvl, out HashSet<JHSoundCue> drawnLvlCues))
            {
                // If possible cues are null or empty, re-fill them
                if (drawnLvlCues.IsNullOrEmpty())
                {
                    // The key is known to exist because the cache was built from this same
                    // collection, so the configured list restores the level's pool.
                    drawnLvlCues.AddRange(GetMoodAmbCollection(mood)[drawnLvl]);
                }

                cue = drawnLvlCues.GetRandomElement();
                // Removing the pick keeps it from repeating until every cue of that level has
                // played.
                drawnLvlCues.Remove(cue);
            }
            else
            {
                Debug.LogWarningFormat("Could not find music cue with given mood type: {0} and level {1}!", mood.ToString(), drawnLvl);
            }

            return cue;
        }

        public JHSoundCue GetOneShotMusicCue(string musicCueId)
        {
            // With id "Raid" at level 2, either "Raid" or "Raid_l2" matches; if both exist,
            // whichever the set enumerates first is returned.
            var lvlAlternativeId = $"{musicCueId}_l{MusicSystem.GetCurrentTechTreeAdvancementLevel()}";
            var foundCue = RuntimeOneShotCues.FirstOrDefault(cue => cue.name == musicCueId || cue.name == lvlAlternativeId);
            if (foundCue != null)
                return foundCue;
            
            Debug.LogWarningFormat("Could not find one shot music cue with given id: {0}!", musicCueId);
            return null;
        }

        public bool IsGivenSoundCueASong(JHSoundCue soundCue)
        {
            // Needs a Songs entry in OneShotMusic, since the dictionary indexer throws when the
            // key is absent.
            return OneShotMusic[EMusicArtist.Songs].Contains(soundCue);
        }

        /// <summary>
        /// Draw which lvl based on the current advancement lvl
        /// </summary> 
        private int DrawAmbientLvl(int currentAdvancementLvl)
        {
            // Range with int bounds excludes the max, so rnd runs from 0 to 100. With chances (50,
            // 30, 10): 0–50 gives level 1, 51–80 gives level 2, 81–90 gives level 3, and 91–100
            // keeps the current level. A level with no entry always keeps the current level.
            int rnd = UnityEngine.Random.Range(0, 101);
            if (AmbientLvlChances != null && AmbientLvlChances.TryGetValue(currentAdvancementLvl, out (int, int, int) chances))
            {
                int sum = Mathf.Clamp(chances.Item1, 0, 100);
                if (rnd <= sum)
                {
                    return 1;
                }

                sum = Mathf.Clamp(sum + chances.Item2, 0, 100);
                if (rnd <= sum)
                {
                    return 2;
                }

                sum = Mathf.Clamp(sum + chances.Item3, 0, 100);
                if (rnd > sum)
                {
                    return currentAdvancementLvl;
                }

                return 3;
            }

            return currentAdvancementLvl;
        }

        private Dictionary<int, List<JHSoundCue>> GetMoodAmbCollection(EMusicMood mood)
        {
            if (AmbientMusic.TryGetValue(mood, out Dictionary<int, List<JHSoundCue>> collection))
            {
                return collection;
            }

            return null;
        }

        public void OnStoryComplete()
        {
            // Filling this set makes the following GetAmbientMusicCue calls play these cues first.
            RuntimeStoryCompleteCues = new HashSet<JHSoundCue>(StoryCompleteMusic);
        }
    }
}
