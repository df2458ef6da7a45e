using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using I2.Loc;
using IXRANEX;
using PC;
using PC.Achievements;
using PC.Extensions;
using PC.Localization;
using PC.Notifications;
using PC.Onboarding;
using PC.PCInput;
using PC.SaveLoad;
using PC.Settings;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The services around play (localization, settings, time, input, notifications, onboarding,
    /// achievements, save slots), each command passed to the call the game's screens make.
    /// </summary>
    public partial class Commands
    {
        private PCInputManager HookedInputManager;

        partial void AddServiceCommands()
        {
            JobCommands["loc"] = words => Console.WriteLine(Localize(words));
            JobCommands["language"] = words => Console.WriteLine(Language(words));
            JobCommands["set"] = words => Console.WriteLine(SetSetting(words));
            JobCommands["pause"] = words => Console.WriteLine(TimeControl(time => time.Pause()));
            JobCommands["play"] = words => Console.WriteLine(TimeControl(time => time.Play()));
            JobCommands["speed"] = words => Console.WriteLine(TimeControl(time => time.SetFastForward(SpeedIndex(time, words))));
            JobCommands["key"] = words => Console.WriteLine(PressKey(words));
            JobCommands["notifications"] = words => Console.WriteLine(Notifications());
            JobCommands["onboarding"] = words => Console.WriteLine(Onboarding(words));
            JobCommands["achievements"] = words => Console.WriteLine(Achievements());
            JobCommands["saves"] = words => Console.WriteLine(Saves());
            JobCommands["quicksave"] = words => Console.WriteLine(QuickSave());
            JobCommands["quickload"] = words => Console.WriteLine(QuickLoad());
            JobCommands["meta"] = words => Console.WriteLine(Meta(words));
            JobCommands["mods"] = words => Console.WriteLine(Mods());
            JobCommands["mod"] = words => Console.WriteLine(ActivateMod(words));
            JobCommands["autosave"] = words => Console.WriteLine(AutoSave());
            JobCommands["volume"] = words => Console.WriteLine(Volume(words));
            JobCommands["bind"] = words => Console.WriteLine(Bind(words));
            JobCommands["resolution"] = words => Console.WriteLine(ScreenResolution(words));
            JobCommands["view"] = words => Console.WriteLine(View());
            JobCommands["telemetry"] = words => Console.WriteLine($"telemetry: {(Resolve<PCTelemetryManager>().HostIsInitialized ? "connected" : "not connected")}");
            Game.GameManager.EventGameStarting += () =>
            {
                PCWorldObjectController world = Resolve<PCWorldObjectController>();
                world.StructureCreated += FollowBuildingView;
                world.StructureContentReplaced += (old, content) => FollowBuildingView(content?.GetStructureInstance());
            };
        }

        private T Resolve<T>()
        {
            return Game.Container.Resolve<T>();
        }

        private void RequireGame()
        {
            if (!Game.GameManager.IsGameReadyToPlay())
            {
                throw new ArgumentException("no game is running");
            }
        }

        /// <summary>
        /// loc &lt;key&gt; [name=value ...]: a conditional key rotates through its variants, any other
        /// term is translated with its parameters.
        /// </summary>
        private string Localize(string[] words)
        {
            if (words.Length < 2)
            {
                throw new ArgumentException("usage: loc <key> [name=value ...]");
            }
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string pair in words.Skip(2))
            {
                int cut = pair.IndexOf('=');
                if (cut <= 0)
                {
                    throw new ArgumentException($"'{pair}' is not name=value");
                }
                parameters[pair.Substring(0, cut)] = pair.Substring(cut + 1);
            }
            string key = words[1];
            PCConditionalKeysManager conditionalKeys = Resolve<PCConditionalKeysManager>();
            if (Game.GameManager.IsGameReadyToPlay() && conditionalKeys.GetState() != null && conditionalKeys.GetState().BaseKeyExists(key))
            {
                string text = conditionalKeys.NextTranslationFromId(key, out PCConditionalKey selected, null, null, parameters.Count > 0 ? parameters : null);
                return $"{key} [{LocalizationManager.CurrentLanguageCode}] ({selected?.Key ?? "base"}): {text}";
            }
            string translation = key.GetTranslationFromId(parameters.Count > 0 ? parameters : null);
            if (translation == null)
            {
                throw new ArgumentException($"no term '{key}'");
            }
            return $"{key} [{LocalizationManager.CurrentLanguageCode}]: {translation}";
        }

        /// <summary>
        /// language [code]: the settings screen's language option, chosen by the language's code.
        /// </summary>
        private string Language(string[] words)
        {
            PCSettingsManager settings = Resolve<PCSettingsManager>();
            List<string> codes = settings.GetOptions(PCSettingsManager.SettingsType.LanguageCodes);
            if (words.Length == 2)
            {
                int index = codes.IndexOf(words[1]);
                if (!settings.SetOptionIndex(index, PCSettingsManager.SettingsType.Language))
                {
                    throw new ArgumentException($"no language '{words[1]}' (known: {string.Join(", ", codes)})");
                }
            }
            return $"language: {LocalizationManager.CurrentLanguage} [{LocalizationManager.CurrentLanguageCode}] (known: {string.Join(", ", codes)})";
        }

        /// <summary>
        /// set &lt;setting&gt; &lt;value&gt;: a value in 0..1 (CameraSpeed, ZoomSpeed) or an option index
        /// (UserSex, ButtonColor); prints the value the settings read back.
        /// </summary>
        private string SetSetting(string[] words)
        {
            PCSettingsManager settings = Resolve<PCSettingsManager>();
            if (words.Length < 2 || words.Length > 3 || !Enum.TryParse(words[1], out PCSettingsManager.SettingsType type))
            {
                throw new ArgumentException("usage: set <CameraSpeed|ZoomSpeed|UserSex|ButtonColor> [value]");
            }
            if (words.Length == 2)
            {
                return type == PCSettingsManager.SettingsType.CameraSpeed || type == PCSettingsManager.SettingsType.ZoomSpeed
                    ? $"{type} = {settings.GetCurrentValue(type).ToString(CultureInfo.InvariantCulture)}"
                    : $"{type} = {settings.GetCurrentOptionIndex(type)}";
            }
            switch (type)
            {
                case PCSettingsManager.SettingsType.CameraSpeed:
                case PCSettingsManager.SettingsType.ZoomSpeed:
                    if (!float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        throw new ArgumentException($"'{words[2]}' is not a number");
                    }
                    settings.SetValue(value, type);
                    return $"{type} = {settings.GetCurrentValue(type).ToString(CultureInfo.InvariantCulture)}";
                case PCSettingsManager.SettingsType.UserSex:
                case PCSettingsManager.SettingsType.ButtonColor:
                    if (!int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                        || !settings.SetOptionIndex(index, type))
                    {
                        throw new ArgumentException($"'{words[2]}' is not an option index");
                    }
                    if (type == PCSettingsManager.SettingsType.UserSex)
                    {
                        LocalizationExtensionMethods.ResetUserGenderHash();
                    }
                    return $"{type} = {settings.GetCurrentOptionIndex(type)}";
                default:
                    throw new ArgumentException($"{type} is set with 'language <code>'");
            }
        }

        private string TimeControl(Action<PCTimeManager> control)
        {
            RequireGame();
            PCTimeManager time = Resolve<PCTimeManager>();
            control(time);
            return TimeLine(time);
        }

        private static string TimeLine(PCTimeManager time)
        {
            return $"time: {(time.GetTimePaused ? "paused" : "running")}, speed x{time.TimeScale}, timeScale {Time.timeScale.ToString(CultureInfo.InvariantCulture)}, tick {time.CurrentTick}";
        }

        private static int SpeedIndex(PCTimeManager time, string[] words)
        {
            if (words.Length != 2 || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                || index < 0 || index >= time.FastForwardTimeScales.Count)
            {
                throw new ArgumentException($"usage: speed <0..{time.FastForwardTimeScales.Count - 1}> (time scales {string.Join(", ", time.FastForwardTimeScales)})");
            }
            return index;
        }

        /// <summary>
        /// key &lt;action&gt; [context]: the action is pressed on the input stand-in for one frame,
        /// with a screen of that input context open if one is named; the input manager raises
        /// its event, the time manager and the screens' handlers (pause toggle, quick save, quick
        /// load) act on it.
        /// </summary>
        private string PressKey(string[] words)
        {
            RequireGame();
            PCInputManager input = Resolve<PCInputManager>();
            EInputContext context = EInputContext.Standard;
            if (words.Length < 2 || words.Length > 3 || (words.Length == 3 && !Enum.TryParse(words[2], out context)))
            {
                throw new ArgumentException("usage: key <TogglePauseUnpauseTimeActionName|FastForwardTime|SlowDownTime|QuickSave|QuickLoad|...> ["
                    + string.Join("|", Enum.GetNames(typeof(EInputContext))) + "]");
            }
            HookScreenInputHandlers(input);
            GameObject screen = new GameObject($"{context}Screen");
            try
            {
                if (words.Length == 3)
                {
                    input.EnableInputContext(context, screen);
                }
                bool pressed = input.GetPlayer.PressButton(words[1]);
                Game.RunFrames(2);
                return $"{(pressed ? $"pressed {words[1]}" : $"{words[1]} not pressed, its input map disabled")}{(words.Length == 3 ? $" with a {context} screen open" : "")}; {TimeLine(Resolve<PCTimeManager>())}";
            }
            finally
            {
                if (input.ContextStack.Any(entry => entry.Value == screen))
                {
                    input.DisableInputContext(screen);
                }
                UnityEngine.Object.DestroyImmediate(screen);
            }
        }

        /// <summary>
        /// The screens' part of the input events that no game class handles: the pause button
        /// toggles time, the quick save and quick load keys reach the save slots.
        /// </summary>
        private void HookScreenInputHandlers(PCInputManager input)
        {
            if (HookedInputManager == input)
            {
                return;
            }
            HookedInputManager = input;
            input.TogglePauseUnpauseTime += () =>
            {
                PCTimeManager time = Resolve<PCTimeManager>();
                if (time.GetTimePaused)
                {
                    time.SetBeforePauseTime();
                }
                else
                {
                    time.Pause();
                }
            };
            input.EventQuickSave += () => Console.WriteLine(QuickSave());
            input.EventQuickLoad += () => Console.WriteLine(QuickLoad());
        }

        private string Notifications()
        {
            RequireGame();
            PCNotificationManagerState state = Resolve<PCNotificationManager>().GetState();
            List<string> lines = new List<string>();
            // A stacked log sits in its priority's list and in the stackable one: listed once.
            foreach ((string level, IReadOnlyList<PCNotificationLog> logs) in new[] { ("low", state.LowLogs), ("alarming", state.AlarmingLogs), ("critical", state.CriticalLogs) })
            {
                lines.AddRange(logs.Select(log => $"log {level} {log.NotificationType}: {log.Text}{(log.IsStackable ? $" (stacked {log.StackedEntitiesCount})" : "")}"));
            }
            // A solved stackable task leaves its slot empty (null).
            lines.AddRange(state.GetCurrentTasks().Where(task => task).Select(task => $"task {task.NotificationType}: {task.Text}{(task.IsStackable ? $" (stacked {task.StackedEntitiesCount})" : "")}"));
            return lines.Count == 0 ? "notifications: none" : "notifications:\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// onboarding [id|next|skip]: triggers a starting sequence, closes the current step (the
        /// chain goes on by NextSequenceId) or skips the chain; prints the current step.
        /// </summary>
        private string Onboarding(string[] words)
        {
            RequireGame();
            PCOnboardingSequenceManagerState state = Resolve<PCOnboardingSequenceManager>().GetState();
            if (words.Length == 2)
            {
                switch (words[1])
                {
                    case "next":
                        state.CloseCurrent();
                        break;
                    case "skip":
                        state.SkipFullSequence();
                        break;
                    default:
                        if (!Enum.TryParse(words[1], out PCDataOnboardingSequenceTuple.EStartingIDKey id) || id == PCDataOnboardingSequenceTuple.EStartingIDKey.None)
                        {
                            throw new ArgumentException($"no onboarding sequence '{words[1]}' (known: {string.Join(", ", Enum.GetNames(typeof(PCDataOnboardingSequenceTuple.EStartingIDKey)).Skip(1))})");
                        }
                        state.TryTriggerSequenceById(id);
                        break;
                }
            }
            PCOnboardingSequenceInstance current = state.CurrentSequence;
            return current == null
                ? "onboarding: no sequence shown"
                : $"onboarding: {current.ID} (next {current.NextSequence?.ID ?? "none"}): {current.OnboardingSequence.Asset.Data.TitleKey.GetTranslationFromId()}";
        }

        private string Achievements()
        {
            PCAchievementsManager achievements = Resolve<PCAchievementsManager>();
            List<string> unlocked = typeof(AchievementIds).GetFields()
                .Where(field => field.IsLiteral && field.FieldType == typeof(string))
                .Select(field => (string)field.GetRawConstantValue())
                .Where(id => id.StartsWith("ach_") && achievements.IsAchievementUnlocked(id))
                .Distinct().ToList();
            return "achievements unlocked: " + (unlocked.Count == 0 ? "none" : string.Join(", ", unlocked));
        }

        private string Saves()
        {
            Game.WaitWhileSaving();
            PCSaveSlotsManager saveSlots = Resolve<PCSaveSlotsManager>();
            VMReadMetaCommand command = Resolve<VMSerializableScriptableObject.VMGenericFactory>().Create<VMReadMetaCommand>(saveSlots);
            List<string> lines = new List<string>();
            foreach (string save in command.ListSaves() ?? Enumerable.Empty<string>())
            {
                VMSerializationSaveDataMeta meta = RunMetaCommand(command, save);
                string kind = meta?.Meta == null ? "unreadable"
                    : IsTrue(meta.Meta, command.Settings.MetaKeyQuicksave) ? "quicksave"
                    : IsTrue(meta.Meta, command.Settings.MetaKeyAutosave) ? "autosave" : "save";
                string created = meta?.Meta != null && meta.Meta.TryGetValue(command.Settings.MetaKeyCreationDate, out string ticks) && long.TryParse(ticks, out long value)
                    ? new DateTime(value).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) : "?";
                lines.Add($"{save} ({kind}, {created})");
            }
            UnityEngine.Object.DestroyImmediate(command);
            return $"saves in {VMSaveLoadCommandAbstract.GetSaveDirectory(Resolve<VMSaveLoadSettings>())}: "
                + (lines.Count == 0 ? "none" : string.Join(", ", lines));
        }

        private static bool IsTrue(Dictionary<string, string> meta, string key)
        {
            return meta.TryGetValue(key, out string value) && bool.TryParse(value, out bool result) && result;
        }

        private string QuickSave()
        {
            RequireGame();
            if (!Game.GameManager.CanSave())
            {
                throw new ArgumentException("cannot save now (a save is being written)");
            }
            PCSaveSlotsManager saveSlots = Resolve<PCSaveSlotsManager>();
            saveSlots.SaveQuickSave();
            Game.WaitWhileSaving();
            return $"quick saved {saveSlots.GetQuickSaveID()}";
        }

        /// <summary>
        /// The save slots' quick load (PCSaveSlotsManager.LoadQuickSave): the last quick save,
        /// when the game can load now.
        /// </summary>
        private string QuickLoad()
        {
            string quickSave = Resolve<PCSaveSlotsManager>().GetQuickSaveID();
            if (quickSave == null)
            {
                throw new ArgumentException("no quick save yet");
            }
            if (!Game.GameManager.CanLoad())
            {
                throw new ArgumentException("cannot load now (a save is being written or a game is loading)");
            }
            return Game.LoadGame(quickSave, () => Resolve<PCSaveSlotsManager>().LoadQuickSave()) ? $"quick loaded {quickSave}" : $"could not load {quickSave}";
        }

        private string Meta(string[] words)
        {
            if (words.Length < 2)
            {
                throw new ArgumentException("usage: meta <save name>");
            }
            string name = string.Join(" ", words.Skip(1));
            if (!Game.GameManager.IsSaveExist(name))
            {
                throw new ArgumentException($"no save '{name}'");
            }
            VMSerializationSaveDataMeta meta = ReadMeta(name);
            return $"meta {name}:\n" + string.Join("\n", meta.Meta.Select(pair => $"  {pair.Key} = {pair.Value}"));
        }

        /// <summary>
        /// The save's meta, as the load screen reads it to list the save; a save without one is refused.
        /// </summary>
        private VMSerializationSaveDataMeta ReadMeta(string name)
        {
            VMReadMetaCommand command = Resolve<VMSerializableScriptableObject.VMGenericFactory>().Create<VMReadMetaCommand>(Resolve<PCSaveSlotsManager>());
            VMSerializationSaveDataMeta meta = RunMetaCommand(command, name);
            UnityEngine.Object.DestroyImmediate(command);
            if (meta?.Meta == null)
            {
                throw new ArgumentException($"save '{name}' has no readable meta");
            }
            return meta;
        }

        /// <summary>
        /// The game's read of a save's meta; where a cut save makes it throw, prints the game's reason and gives null.
        /// </summary>
        private static VMSerializationSaveDataMeta RunMetaCommand(VMReadMetaCommand command, string name)
        {
            try
            {
                return command.Run(name);
            }
            catch (Exception e) when (e is FormatException || e is Newtonsoft.Json.JsonException)
            {
                // Cut in its header, the save's meta length is no number (Int32.Parse); cut inside its meta, the
                // meta block decompresses in part and its JSON ends early.
                Console.WriteLine($"{name}: {e.Message}");
                return null;
            }
        }
    
        private string Mods()
        {
            PC.Mods.PCModsManager mods = Resolve<PC.Mods.PCModsManager>();
            List<string> listed = mods.ListMods().Select(mod => mod.Name + (string.IsNullOrEmpty(mod.Description) ? "" : $" ({mod.Description.Trim()})")).ToList();
            return $"mods in {mods.FullPath}: {(listed.Count == 0 ? "none" : string.Join(", ", listed))}\n"
                + "active: " + (mods.ActiveMods.Count == 0 ? "none" : string.Join(", ", mods.ActiveMods.Select(mod => $"{mod.Key} {mod.Value.Item1}")));
        }

        /// <summary>
        /// mod &lt;name&gt; [version]: the mods screen's choice, queued and activated; its data sheets
        /// and texts join the game's content (a new game's buildings include them).
        /// </summary>
        private string ActivateMod(string[] words)
        {
            if (words.Length < 2 || words.Length > 3)
            {
                throw new ArgumentException("usage: mod <name> [version]");
            }
            PC.Mods.PCModsManager mods = Resolve<PC.Mods.PCModsManager>();
            if (mods.IsModSetToActivate(words[1]))
            {
                throw new ArgumentException($"mod {words[1]} is already loaded");
            }
            if (!mods.ListMods().Any(mod => mod.Name == words[1]))
            {
                throw new ArgumentException($"no mod '{words[1]}' in {mods.FullPath}");
            }
            // The mods screen offers only the versions on disk; the game checks a named one as it checks a save's mods.
            if (words.Length == 3 && !mods.IsModAvailable(words[1], new Tuple<string, string>(words[2], "")))
            {
                throw new ArgumentException($"no version '{words[2]}' of mod {words[1]} in {mods.FullPath}");
            }
            mods.SetModToActivate(words[1], "", words.Length == 3 ? words[2] : "");
            if (!mods.IsModSetToActivate(words[1]))
            {
                throw new ArgumentException($"mod {words[1]} cannot be activated (version '{(words.Length == 3 ? words[2] : "")}')");
            }
            mods.ActivateMods();
            Game.BindRules();
            PCBuildingManager buildings = Resolve<PCBuildingManager>();
            return Mods() + "\nbuilding sheet: " + string.Join(", ", buildings.GetAssetSets().SelectMany(set => set.GetUntypedAssets())
                .OfType<PCBuildingAsset>().Select(asset => asset.Data.ID));
        }

        /// <summary>
        /// The save slots' autosave as its timer calls it; prints the autosaves kept.
        /// </summary>
        private string AutoSave()
        {
            RequireGame();
            Resolve<PCSaveSlotsManager>().AutoSave();
            return Saves();
        }
    
        /// <summary>
        /// volume &lt;group&gt; [0..1|mute]: the audio settings' slider or mute button for a mixer
        /// group, kept in the preferences; prints the volume the mixer holds, and the music and
        /// the day phase's ambient that the audio modules play, with the ambient's pitch.
        /// </summary>
        private string Volume(string[] words)
        {
            PC.Audio.PCAudioManager audio = Resolve<PC.Audio.PCAudioManager>();
            if (words.Length < 2 || words.Length > 3 || !Enum.TryParse(words[1], out Junkhive.Audio.JHSoundCue.SoundCategory category))
            {
                throw new ArgumentException("usage: volume <" + string.Join("|", audio.AllMixerGroups().Select(group => group.Category)) + "> [0..1|mute]");
            }
            if (!audio.GetMixerGroupForCategory(category, out PC.Audio.PCAudioMixerGroupData group))
            {
                throw new ArgumentException($"no mixer group for {category}");
            }
            if (words.Length == 3)
            {
                if (words[2] == "mute")
                {
                    audio.ToggleMute(category);
                }
                else if (!float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value < 0 || value > 1)
                {
                    throw new ArgumentException($"'{words[2]}' is not a volume in 0..1");
                }
                else
                {
                    audio.SetVolumeForCategoryInNormalisedValue(value, category);
                }
                audio.SaveGroupVolumeToUserPrefs(category);
            }
            audio.GetVolumeForCategoryInNormalisedValue(category, out float volume);
            PC.Audio.PCAudioModuleMusicSystem music = audio.AudioModuleMusicSystem;
            // The ambient's pitch by game speed, as the game sets it on the mixer that the editor links to the audio manager.
            UnityEngine.Audio.AudioMixer mixer = (UnityEngine.Audio.AudioMixer)typeof(PC.Audio.PCAudioManager)
                .GetField("Mixer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(audio);
            audio.GetMixerGroupForCategory(Junkhive.Audio.JHSoundCue.SoundCategory.AmbientAudio, out PC.Audio.PCAudioMixerGroupData ambient);
            string Exposed(string key) => mixer.GetFloat(key, out float value) ? value.ToString("0.##", CultureInfo.InvariantCulture) : "unset";
            return $"volume {category}: {volume.ToString("0.##", CultureInfo.InvariantCulture)}{(audio.GetMuteState(category) ? " (muted)" : "")}\n"
                + $"playing: music {(music.CurrentSong ? music.CurrentSong.name : "none")} (mood {music.CurrentMusicMood}), ambient {audio.AudioModulePhaseAmbients.CurrentAmbientEmitter?.Cue?.name ?? "none"}"
                + $" (pitch {Exposed(ambient.ExposedParameterPitchKey)}, pitch bend {Exposed(ambient.ExposedParameterPitchBendKey)})";
        }

        /// <summary>
        /// bind [&lt;action&gt; &lt;KeyCode&gt; [secondary]|defaults]: the controls screen's key bindings of
        /// the customizable actions; a key is rebound in every keyboard map that holds the action
        /// and kept in the preferences. Prints each action's primary and secondary key as the game holds them.
        /// </summary>
        private string Bind(string[] words)
        {
            RequireGame();
            PCInputManager input = Resolve<PCInputManager>();
            List<PCInputActionBindingHelper> actions = input.CustomizableActionsAndMapCategories;
            string Binding(PCInputActionBindingHelper action) => $"{action.ActionName}: {action.CurrentKeyCodePrimary}, secondary {action.CurrentKeyCodeSecondary}";
            if (words.Length == 2 && words[1] == "defaults")
            {
                input.RestoreDefaultBindings();
            }
            else if (words.Length > 1)
            {
                // The action's name is all the words between bind and the key, the key the last word but a trailing secondary.
                bool primary = words.Length < 4 || words[words.Length - 1] != "secondary";
                int keyIndex = primary ? words.Length - 1 : words.Length - 2;
                string name = string.Join(" ", words.Skip(1).Take(keyIndex - 1));
                PCInputActionBindingHelper action = actions.Find(helper => helper.ActionName == name);
                if (action == null)
                {
                    throw new ArgumentException($"usage: bind [<action> <KeyCode> [secondary]|defaults]; no customizable action '{name}' (known: {string.Join(", ", actions.Select(helper => helper.ActionName))})");
                }
                if (!Enum.IsDefined(typeof(KeyCode), words[keyIndex]))
                {
                    throw new ArgumentException($"'{words[keyIndex]}' is no key (known: {string.Join(", ", Enum.GetNames(typeof(KeyCode)))})");
                }
                input.ChangeInputBinding(name, (KeyCode)Enum.Parse(typeof(KeyCode), words[keyIndex]), primary);
                return Binding(action);
            }
            return string.Join("\n", actions.Select(Binding));
        }

        /// <summary>
        /// resolution [&lt;w&gt;x&lt;h&gt; [mode]]: the video settings' choice among the screen's
        /// resolutions and window modes, applied and both kept in the preferences.
        /// </summary>
        private static string ScreenResolution(string[] words)
        {
            List<Resolution> supported = PC.Video.PCVideoManager.GetSupportedResolutions();
            List<FullScreenMode> modes = PC.Video.PCVideoManager.GetWindowModesPC();
            if (words.Length == 2 || words.Length == 3)
            {
                Resolution chosen = supported.FirstOrDefault(r => $"{r.width}x{r.height}" == words[1]);
                if (chosen.width == 0)
                {
                    throw new ArgumentException($"no resolution {words[1]} (supported: {string.Join(", ", supported.Select(r => $"{r.width}x{r.height}"))})");
                }
                FullScreenMode mode = Screen.fullScreenMode;
                if (words.Length == 3 && (!Enum.TryParse(words[2], out mode) || !modes.Contains(mode)))
                {
                    throw new ArgumentException($"no window mode {words[2]} (modes: {string.Join(", ", modes)})");
                }
                PC.Video.PCVideoManager.SetWindowMode(mode);
                PC.Video.PCVideoManager.TrySetResolution(chosen);
                PC.Video.PCVideoManager.SaveResolutionToUserPrefs(chosen);
                PC.Video.PCVideoManager.SaveWindowModeToUserPrefs(Screen.fullScreenMode);
            }
            Resolution current = PC.Video.PCVideoManager.GetCurrentResolution();
            return $"resolution: {current.width}x{current.height}, screen {Screen.width}x{Screen.height}, {PC.Video.PCVideoManager.GetCurrentWindowMode()}";
        }

        /// <summary>
        /// The building views the visual objects' part of the scene holds: one a structure, made
        /// from the building's prefab when the world reports the structure, gone with it.
        /// </summary>
        private readonly Dictionary<PCStructureInstance, PC.WorldView.PCWorldViewBuilding> BuildingViews = new Dictionary<PCStructureInstance, PC.WorldView.PCWorldViewBuilding>();

        private const int ViewSegments = 3;

        /// <summary>
        /// The visual objects' part of the scene: a building's view follows its construction as
        /// the construction reports its progress, and shows the building built when it finishes.
        /// </summary>
        private void FollowBuildingView(PCStructureInstance structure)
        {
            if (structure == null || (structure.GetStructureType() != EStructureType.Building && structure.GetStructureType() != EStructureType.BuildingBuildCommand))
            {
                return;
            }
            PC.WorldView.PCWorldViewBuilding view = BuildingView(structure);
            if (structure.GetStructureContent() is PCConstructionProductionCycleCommand construction)
            {
                construction.ConstructionProgressUpdatedListeners += progress => view.SetProgress(progress, construction.IsUpgrade());
                construction.ConstructionFinishedListeners += finished => view.ShowBuilded();
            }
            else
            {
                view.ShowBuilded();
            }
        }

        /// <summary>
        /// view: what the world view shows as computed from the game's state: each building's
        /// view (construction segments, scaffolding, position) as it followed its construction,
        /// the rain's wetness and puddles following the phase's rain, the sun and moon (on or
        /// off, intensity, elevation) and the water planes' shallow visibility following the day phase.
        /// </summary>
        private string View()
        {
            RequireGame();
            List<string> lines = new List<string>();
            List<PCStructureInstance> structures = Resolve<PCBuildingManager>().GetState().CreatedStructures.Structures
                .Where(structure => !structure.WasDisposed()
                    && (structure.GetStructureType() == EStructureType.Building || structure.GetStructureType() == EStructureType.BuildingBuildCommand))
                .ToList();
            foreach (PCStructureInstance gone in BuildingViews.Keys.Except(structures).ToList())
            {
                if (BuildingViews[gone])
                {
                    UnityEngine.Object.DestroyImmediate(BuildingViews[gone].gameObject);
                }
                BuildingViews.Remove(gone);
            }
            foreach (PCStructureInstance structure in structures.Where(BuildingViews.ContainsKey))
            {
                PC.WorldView.PCWorldViewBuilding view = BuildingViews[structure];
                Vector3 position = view.transform.position;
                List<Transform> parts = view.transform.Cast<Transform>().ToList();
                lines.Add($"building {structure.GetAssetID()} at ({position.x:0.#}, {position.y:0.#}, {position.z:0.#}): "
                    + $"{view.GetCurrentPercent():0}%{(view.IsUnderConstruction ? ", under construction" : ", built")}, shown: "
                    + string.Join(" ", parts.Where(part => part.gameObject.activeSelf).Select(part => part.name)));
            }
            PC.WorldView.PCRainWetnessAndPuddles wetness = UnityEngine.Object.FindObjectOfType<PC.WorldView.PCRainWetnessAndPuddles>();
            if (wetness)
            {
                lines.Add($"rain: wetness {(wetness.DuringRainDecalProjector.enabled ? "on" : "off")} {wetness.DuringRainDecalProjector.fadeFactor:0.##}, "
                    + $"puddles {(wetness.PuddlesDecalProjector.enabled ? "on" : "off")} {wetness.PuddlesDecalProjector.fadeFactor:0.##}");
            }
            PC.WorldView.PCSunLight sky = UnityEngine.Object.FindObjectOfType<PC.WorldView.PCSunLight>();
            if (sky)
            {
                lines.Add($"sun: {SkyLightLine(sky.SunLight)}; moon: {SkyLightLine(sky.MoonLight)}; lit by {(sky.GetActiveLight() == sky.SunLight.UnityLight ? "sun" : "moon")}");
            }
            Material water = PC.WorldView.PCWaterController.AllRuntimeWaterMaterials.FirstOrDefault();
            if (water && UnityEngine.Object.FindObjectOfType<PC.WorldView.PCWaterController>())
            {
                List<MeshRenderer> planes = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(plane => plane.sharedMaterial == water).ToList();
                lines.Add($"water: {planes.Count} planes at height {(planes.Count > 0 ? planes[0].transform.position.y : float.NaN):0.##}, "
                    + $"shallow visibility {water.GetFloat(ShaderPropertyIDs.ShallowVisibilityGainUp):0.##}");
            }
            return lines.Count == 0 ? "view: nothing shown" : "view:\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// A light of the sky as the sun light set it: on or off, its intensity and its elevation
        /// above the horizon (from the direction it shines in).
        /// </summary>
        private static string SkyLightLine(PC.WorldView.PCSunLight.LightData light)
        {
            double elevation = Math.Asin(Math.Clamp(Vector3.Dot(light.UnityLight.transform.forward, Vector3.down), -1f, 1f)) * 180 / Math.PI;
            return $"{(light.UnityLight.enabled ? "on" : "off")} intensity {light.UnityLight.intensity:0.###} elevation {elevation:0.#}, shadows {light.UnityLight.shadows}";
        }

        /// <summary>
        /// The building's view as its prefab holds it: construction stages, each a module and its
        /// scaffolding (the segments a modded building's data gives), placed at the structure's
        /// visual position and started unbuilt.
        /// </summary>
        private PC.WorldView.PCWorldViewBuilding BuildingView(PCStructureInstance structure)
        {
            if (BuildingViews.TryGetValue(structure, out PC.WorldView.PCWorldViewBuilding existing) && existing)
            {
                return existing;
            }
            GameObject holder = new GameObject($"View_{structure.GetAssetID()}");
            holder.SetActive(false);
            ModsToolkit.ModBuildingData data = holder.AddComponent<ModsToolkit.ModBuildingData>();
            data.Segments = new ModsToolkit.ModBuildingSegmentData[ViewSegments];
            for (int i = 0; i < ViewSegments; i++)
            {
                GameObject module = new GameObject($"Stage{i + 1}");
                module.transform.SetParent(holder.transform);
                GameObject scaffolding = new GameObject($"Scaffolding{i + 1}");
                scaffolding.transform.SetParent(holder.transform);
                data.Segments[i] = new ModsToolkit.ModBuildingSegmentData { Modules = new[] { module }, Scaffoldings = new[] { scaffolding } };
            }
            PC.WorldView.PCWorldViewBuilding view = holder.AddComponent<PC.WorldView.PCWorldViewBuilding>();
            view.InitializeFromModData(data);
            UnityEngine.Object.DestroyImmediate(data);
            view.RedistributePercents();
            holder.transform.position = structure.VisualPosition;
            holder.SetActive(true);
            view.Init();
            BuildingViews[structure] = view;
            return view;
        }
    }
}
