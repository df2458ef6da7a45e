/*
 * Holds the runtime autosave state: the current game ID, the frequency in minutes, a countdown
 * timer, a cooldown, and the rules for naming saves. Initialize reads the game ID from user prefs,
 * stores the next ID back, registers for updates and starts the timer. After deserialization, the
 * same setup runs once the game-loaded event fires. Each update first runs any autosave that was
 * deferred because saving was disallowed. Unless the manager locks updates, it then counts the
 * cooldown and timer down in unscaled seconds while the time scale is positive. AutoSave rotates
 * slots: once the autosave count reaches the limit, the oldest is renamed for removal before the
 * new save is written.
 */
using Newtonsoft.Json;
using PC.Audio;
using PC.Extensions;
using PC.Quests;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.SaveLoad
{
    public class PCSaveSlotsManagerState : VMSerializableScriptableObject, IUpdatable
    {
        /// <summary>
        /// Identifies the current playthrough; save filters compare it with each save's stored game
        /// ID, and it forms the folder prefix when subfolders are on.
        /// </summary>
        [field: SerializeField]
        public int CurrentGameID { get; private set; }
        [Inject] private PCDefaults Defaults;
        /// <summary>
        /// A value of zero or less turns off slot rotation in AutoSave.
        /// </summary>
        public int AutoSaveSlots => Defaults.Data.AutoSaveSlots;
        [field: SerializeField]
        public int Frequency { get; private set; }
     
        [Inject] private IGameManager GameManager;
        [Inject] private PCSaveSlotsManager SaveSlotsManager;
        [Inject] private PCUpdateController UpdateController;
        [Inject] private PCQuestManager QuestManager;

        /// <summary>
        /// Seconds left before another autosave is accepted; it is set from defaults on each
        /// accepted autosave and counts down only while above zero.
        /// </summary>
        [SerializeField] private float Cooldown;

        [SerializeField] private float AutoSaveTimer;
        [SerializeField] public int QuickSaveID;

        /// <summary>
        /// Setup sets this to false; when true, save paths are prefixed with the game ID and a
        /// backslash.
        /// </summary>
        [SerializeField] private bool UseSubfolders;

        /// <summary>
        /// Excluded from JSON; set when AutoSave is blocked by CanSave and consumed on the next
        /// update.
        /// </summary>
        [JsonIgnore] private bool QueuedAutoSave;

        /// <summary>
        /// Prefers the quest-based default name; the fallback joins the game ID, an underscore and
        /// a two-digit-per-field timestamp, so game 7 with subfolders on gives "7\7_" followed by
        /// the timestamp.
        /// </summary>
        private string GenerateAutoSaveName
        {
            get
            {
                string defaultName = GenerateDefaultSaveName();
                if (!defaultName.IsNullOrEmpty())
                    return defaultName;

                return (UseSubfolders ? CurrentGameID.ToString() + "\\" : "") + CurrentGameID.ToString() + "_" + DateTime.Now.ToString("yy-MM-dd-HH-mm-ss");
            }
        }

        /// <summary>
        /// Example: game 3 with subfolders on turns "Base" into "3\Base".
        /// </summary>
        public string GenerateManualSaveName(string saveName)
        {
            return (UseSubfolders ? CurrentGameID.ToString() + "\\" : "") + saveName;
        }

        public bool ScavengeUsedThisSession;

        /// <summary>
        /// Example: a stored ID of 4 makes this game 4 and stores 5 for the next one; with no
        /// stored key the serialized value is used and that value plus one is stored.
        /// </summary>
        public void Initialize()
        {
            if (VMUserPrefsManager.HasKey<int>(PCUserPrefsKeys.GameIDKey))
            {
                CurrentGameID = VMUserPrefsManager.GetValue<int>(PCUserPrefsKeys.GameIDKey);
            }
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.GameIDKey, CurrentGameID + 1);
            Setup();
            ResetTimer();
        }

        public void PCUpdate()
        {
            // Cleared before calling AutoSave, so a save that is still blocked simply queues
            // itself again.
            if (QueuedAutoSave)
            {
                QueuedAutoSave = false;
                AutoSave();
            }
            // The lock is checked after the queued save, so a deferred autosave is not held back
            // by it.
            if (SaveSlotsManager.IsAutoSaveUpdateLocked)
                return;
            UpdateCooldown();
            UpdateAutoSaveTimer();
        }
        public bool HasQueuedAutoSave()
        {
            return QueuedAutoSave;
        }

        private void UpdateCooldown()
        {
            // Stops counting while paused; unscaled delta keeps any positive time scale from
            // changing the countdown rate.
            if (Cooldown <= 0f || Time.timeScale <= 0f)
                return;

            Cooldown -= Time.unscaledDeltaTime;
        }
        private void UpdateAutoSaveTimer()
        {
            if (Time.timeScale <= 0f)
                return;
            AutoSaveTimer -= Time.unscaledDeltaTime;
        
            if (AutoSaveTimer > 0f)
            {
                return;
            }
            // The timer restarts before AutoSave, so an autosave skipped by cooldown or by the
            // enable flag waits a full period rather than retrying each frame.
            ResetTimer();
            AutoSave();
        }

        public void ResetTimer()
        {
            // A frequency of 0 leaves the timer at 0, so an autosave is attempted on every update
            // and only the cooldown spaces them out.
            AutoSaveTimer = Frequency * 60;
        }

        private void Setup()
        {
            UseSubfolders = false;
            UpdateController.RegisterRuntimeUpdatable(this);
            // The stored preference wins over the default frequency.
            Frequency = VMUserPrefsManager.HasKey<int>(PCUserPrefsKeys.AutoSaveFrequencyKey) ? VMUserPrefsManager.GetValue<int>(PCUserPrefsKeys.AutoSaveFrequencyKey) : Defaults.Data.AutoSaveFrequency;
        }

        /// <summary>
        /// Groups come from root-level listings; when the game ID has no saves nothing is removed.
        /// </summary>
        public void RemoveGameSaves(int gameID)
        {
            var sortedSaves = GetSavesByID();

            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);
            if (sortedSaves.TryGetValue(gameID, out List<string> saves))
            {
                foreach (string save in saves)
                {
                    command.RemoveSave(save);
                }
            }

            VMScriptableObject.DestroyImmediate(command);
        }

        public void SetFrequency(int frequency)
        {
            Frequency = frequency;
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.AutoSaveFrequencyKey, frequency);
            // Only shortens a running timer: with 600 s left and a new frequency of 5, the timer
            // drops to 300; with 120 s left it stays.
            float frequencyInSeconds = Frequency * 60;
            if (AutoSaveTimer > frequencyInSeconds)
                AutoSaveTimer = frequencyInSeconds;
        }

        public bool CanMakeNewManualSave(string saveName)
        {
            return GameManager.CanSave();
        }

        public void ManualSave(string saveName)
        {
            if (!CanMakeNewManualSave(saveName))
            {
                return;
            }
            GameManager.Save(GenerateManualSaveName(saveName));
        }

        /// <summary>
        /// Keys are names relative to the game folder when subfolders are on. Saves whose autosave
        /// flag is missing or unparsable are left out whatever the flags; allowAllGames skips the
        /// game ID check.
        /// </summary>
        private Dictionary<string, VMSerializationSaveDataMeta> GetSaves(bool allowAutoSave, bool allowManualSave, bool allowAllGames)
        {
            Dictionary<string, VMSerializationSaveDataMeta> saves = new Dictionary<string, VMSerializationSaveDataMeta>();

            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);

            IEnumerable<string> savesCount = command.ListSaves(UseSubfolders ? CurrentGameID.ToString() : null);

            if (savesCount != null)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                foreach (var save in savesCount)
                {
                    VMSerializationSaveDataMeta info = command.Run((UseSubfolders ? CurrentGameID.ToString() + "\\" : "") + save);
                    if (info != null && info.Meta.TryGetValue(command.Settings.MetaKeyAutosave, out var res) && bool.TryParse(res, out bool isAutoSave))
                    {
                        // An autosave passes only with allowAutoSave, and a manual save only with
                        // allowManualSave.
                        if ((!isAutoSave || allowAutoSave) && (isAutoSave || allowManualSave))
                        {
                            if (allowAllGames == true || info.Meta.TryGetValue(command.Settings.MetaKeyGameID, out var gameIDString) && int.TryParse(gameIDString, out int gameID) && gameID == CurrentGameID)
                            {
                                saves.Add(save, info);
                            }
                        }
                    }
                }
                sw.Stop();
                UnityEngine.Debug.Log("Analyzing saves: " + sw.ElapsedMilliseconds);
            }
            VMScriptableObject.DestroyImmediate(command);
            return saves;
        }
        /// <summary>
        /// Groups root-level saves by their parsed game ID in listing order; saves without a
        /// parsable ID are left out.
        /// </summary>
        public Dictionary<int, List<string>> GetSavesByID()
        {
            Dictionary<int, List<string>> saves = new Dictionary<int, List<string>>();

            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);

            IEnumerable<string> savesCount = command.ListSaves();

            if (savesCount != null)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                foreach (var save in savesCount)
                {
                    VMSerializationSaveDataMeta info = command.Run(save);
                    if (info != null && info.Meta.TryGetValue(command.Settings.MetaKeyGameID, out var gameIDString) && int.TryParse(gameIDString, out int gameID))
                    {
                        if (!saves.ContainsKey(gameID))
                        {
                            saves.Add(gameID, new List<string>());
                        }
                        saves[gameID].Add(save);
                    }
                }
            }
            VMScriptableObject.DestroyImmediate(command);
            return saves;
        }

        public void AutoSave()
        {
            if (!SaveSlotsManager.IsAutoSaveEnabled)
            {
                return;
            }

            // A save inside the cooldown is dropped rather than queued, unlike one blocked by
            // CanSave.
            if (Cooldown > 0)
            {
                return;
            }

            if (!GameManager.CanSave())
            {
                QueuedAutoSave = true;
                return;
            }

            SaveSlotsManager.ToggleBlur(false);
            
            Cooldown = Defaults.Data.AutoSaveCooldown;

            // Counts autosaves across every game, so the slot limit is shared by all playthroughs.
            Dictionary<string, VMSerializationSaveDataMeta> saves = GetSaves(true, false, true);

            // Example: with 3 slots and 3 existing autosaves the oldest is renamed for removal;
            // with 2 existing, nothing is renamed.
            if (AutoSaveSlots > 0 && saves.Count >= AutoSaveSlots)
            {
                VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);
                KeyValuePair<string, VMSerializationSaveDataMeta> oldestSave = saves.OrderBy(s =>
                {
                    // A save without a parsable creation date sorts as 0 and so is picked as the
                    // oldest first.
                    if (s.Value.Meta.TryGetValue(command.Settings.MetaKeyCreationDate, out string timeString) && long.TryParse(timeString, out long time))
                    {
                        return time;
                    }
                    return 0;
                }).First();
                // The dictionary key is relative, so the folder prefix is added back before the
                // rename.
                string newFileName = (UseSubfolders ? CurrentGameID.ToString() + "\\" : "") + oldestSave.Key;
                VMGameSaveCommand.ScheduleRemoveOldSaveAfterSaveNewOne(newFileName);
                command.RenameSave(newFileName, VMGameSaveCommand.OldSaveToRemoveAfterSaveNewOne);
                VMScriptableObject.DestroyImmediate(command);
            }
            GameManager.Save(GenerateAutoSaveName, true);
        }

        /// <summary>
        /// Uses the first active major quest's translated name, else the last succeeded major
        /// quest's, else the introduction quest's, each made unique by GetValidName.
        /// </summary>
        public string GenerateDefaultSaveName()
        {
            PCQuestInstance activeMajorQuest = null;
            if (!QuestManager.GetState().ActiveQuestInstances.IsNullOrEmpty())
            {
                activeMajorQuest = QuestManager.GetState().ActiveQuestInstances.FirstOrDefault(q => q.Quest.Asset.Data.Type == PCDataQuestsTuple.EType.Major);
            }
            if (activeMajorQuest)
            {
                return GetValidName(activeMajorQuest.Quest.Asset.Data.NameKey.GetTranslationFromId());
            }

            PCQuestInstance lastSucceededMajorQuest = null;
            if (!QuestManager.GetState().SucceededQuestInstances.IsNullOrEmpty())
            {
                lastSucceededMajorQuest = QuestManager.GetState().SucceededQuestInstances.LastOrDefault(q => q.Quest.Asset.Data.Type == PCDataQuestsTuple.EType.Major);
            }
            if (lastSucceededMajorQuest)
            {
                return GetValidName(lastSucceededMajorQuest.Quest.Asset.Data.NameKey.GetTranslationFromId());
            }

            return GetValidName(LocalizationStaticKeys.QUESTSNAMES_Quest_StoryIntroduction_Name.GetTranslationFromId());
        }

        /// <summary>
        /// Suffixes are always built from the original name: if "Quest" and "Quest - 1" exist, the
        /// result is "Quest - 2".
        /// </summary>
        string GetValidName(string name)
        {
            string candidate = name;
            int suffix = 0;
            while(!IsNameValid(candidate))
            {
                suffix = suffix + 1;
                candidate = string.Format("{0} - {1}", name, suffix);
            }
            return candidate;
        }

        public bool IsNameValid(string saveName)
        {
            return !saveName.IsNullOrEmpty() && !GameManager.IsSaveExist(saveName);
        }

        /// <summary>
        /// The handler removes itself on the first game-loaded event, so setup and timer reset run
        /// once per deserialization.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            GameManager.EventGameLoaded += OnGameLoaded;
        }
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            Setup();
            ResetTimer();
        }
        public override void OnDestroy()
        {
            if (UpdateController != null)
            {
                UpdateController.UnregisterRuntimeUpdatable(this);
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Writes every file returned by the listing to the error log, one line per file.
        /// </summary>
        private void DEBUG_GetAllFiles()
        {
            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);

            var debug_GetAllFiles = command.ListSaves(null, false);
            if (debug_GetAllFiles != null)
            {
                foreach (var file in debug_GetAllFiles)
                {
                    UnityEngine.Debug.LogError(file);
                }
            }

            VMScriptableObject.DestroyImmediate(command);
        }

        private void DEBUG_LoadFile(string name)
        {
            GameManager.Load(name);
        }
    }
}
