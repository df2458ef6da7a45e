/*
 * Provides the entry points for quick saves, autosaves and save checksum checks, and hands
 * timer-driven autosaving and save naming to its runtime state object. A quick save first looks
 * for an existing quicksave by reading the metadata of every listed save through a temporary
 * read-meta command. When quicksaves share one slot, the old quicksave is registered and renamed
 * for removal before the new save is written. An autosave first interrupts any running time
 * update, then defers to the state, which applies its own enable, cooldown and slot rules.
 * Initialize must run before the state's methods are used, and each temporary command is destroyed
 * right after use.
 */
using Newtonsoft.Json;
using PC.Extensions;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.SaveLoad
{
    [CreateAssetMenu(fileName = "PCAutoSaveManager", menuName = "PC/PCAutoSaveManager")]
    public class PCSaveSlotsManager : PCManagerWithState<PCSaveSlotsManagerState>
    {
        [field: SerializeField]
        public bool EnableInEditor { get; private set; }
        /// <summary>
        /// When true, each quick save gets a new numbered name and earlier quicksaves stay; when
        /// false, the previous quicksave is renamed for removal after the new one is saved.
        /// </summary>
        [SerializeField] public bool SeparateQuickSaves;
        /// <summary>
        /// While true, the state's per-frame update skips cooldown and timer countdown, but an
        /// autosave already queued still runs.
        /// </summary>
        public bool IsAutoSaveUpdateLocked = false;

        public bool LastSaveIsAutoSave;

        [Inject] private IGameManager GameManager;
        /// <summary>
        /// Optional binding; AutoSave checks the resolved value for null before using it.
        /// </summary>
        [InjectOptional] private LazyInject<PCTimeManager> TimeManager;

        [SerializeField] private PCCoreEventBoolParameter EventBlurToggled;

        [SerializeField] private VMSerializationAssetDatabase AssetDatabase;

        public void Initialize()
        {
            RuntimeState.Initialize();
        }

        /// <summary>
        /// Autosave counts as enabled when the preference was never stored; otherwise the stored
        /// flag decides.
        /// </summary>
        public bool IsAutoSaveEnabled => !VMUserPrefsManager.HasKey<bool>(PCUserPrefsKeys.GameplayEnabledAutoSaves) || VMUserPrefsManager.GetValue(PCUserPrefsKeys.GameplayEnabledAutoSaves);

        public void AutoSave()
        {
            PCTimeManager timeManager = TimeManager.Value;

            // A time manager that is mid-update has its ticks interrupted before the save request
            // is passed on; with none bound, the request goes straight to the state.
            if (timeManager != null && timeManager.GetState().IsUpdating)
            {
                timeManager.InterruptTicks();
            }

            RuntimeState.AutoSave();
        }

        /// <summary>
        /// Returns the first listed save whose quicksave metadata flag parses to true, or null when
        /// none does. With scheduleToRemoveAfterSave set, that save is registered for removal and
        /// renamed to the removal name, so the returned ID no longer names a file.
        /// </summary>
        private string GetQuickSaveID(bool scheduleToRemoveAfterSave)
        {
            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);

            IEnumerable<string> savesCount = command.ListSaves();
            string lastSaveID = null;

            if (savesCount != null)
            {
                foreach (var save in savesCount)
                {
                    var info = command.Run(save);
                    if (info != null && info.Meta.TryGetValue(command.Settings.MetaKeyQuicksave, out var res) && bool.TryParse(res, out bool isQuicksave) && isQuicksave)
                    {
                        lastSaveID = save;

                        if (!scheduleToRemoveAfterSave)
                            break;

                        VMGameSaveCommand.ScheduleRemoveOldSaveAfterSaveNewOne(lastSaveID);
                        command.RenameSave(lastSaveID, VMGameSaveCommand.OldSaveToRemoveAfterSaveNewOne);
                        break;
                    }
                }
            }
            // Reached on every path, including when the listing is null, so the command is
            // released before returning.
            VMScriptableObject.DestroyImmediate(command);
            return lastSaveID;
        }

        public string GetQuickSaveID()
        {
            return GetQuickSaveID(false);
        }

        /// <summary>
        /// Each out flag is true only when the stored checksum string in the save's metadata equals
        /// the asset database's current value.
        /// </summary>
        public void CompareChecksums(string saveName, out bool totalChecksum, out bool quantityChecksum)
        {
            VMReadMetaCommand command = GenericFactory.Create<VMReadMetaCommand>(this);
            var save = command.Run(saveName);
            totalChecksum = save.Meta[command.Settings.TotalChecksum].Equals(AssetDatabase.TotalChecksum);
            quantityChecksum = save.Meta[command.Settings.QuantityChecksum].Equals(AssetDatabase.QuantityChecksum);
            VMScriptableObject.DestroyImmediate(command);
        }

        public void LoadQuickSave()
        {
            if (!GameManager.CanLoad())
            {
                return;
            }

            // Null when no quicksave exists; the value is passed to the load call as is.
            string quickSave = GetQuickSaveID();
            GameManager.Load(quickSave);
        }

        public void SaveQuickSave()
        {
            if (!GameManager.CanSave(true)) 
            { 
                return; 
            }

            // The return value is discarded; the call is made for its side effect of renaming the
            // old quicksave when quicksaves share a slot.
            GetQuickSaveID(!SeparateQuickSaves);

            string saveName = RuntimeState.GenerateDefaultSaveName();
            if (SeparateQuickSaves)
            {
                // Example: QuickSaveID 2 becomes 3 and a default name "Intro" becomes "Intro3".
                GetState().QuickSaveID++;
                saveName += GetState().QuickSaveID.ToString();
            }
            GameManager.Save(saveName, false, true);
        }

        public void SetFrequency(int frequency)
        {
            // The preference is written even when RuntimeState is null; the state's SetFrequency
            // then writes the same key and clamps its running timer.
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.AutoSaveFrequencyKey, frequency);
            if (RuntimeState != null)
            {
                RuntimeState.SetFrequency(frequency);
            }
        }

        public void ToggleBlur(bool toggleOn)
        {
            EventBlurToggled.Invoke(toggleOn);
        }
    }
}
