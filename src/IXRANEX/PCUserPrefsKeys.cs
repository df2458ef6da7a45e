/*
 * Declares a fixed catalogue of typed preference keys for settings in several groups: audio levels
 * and mutes, game and autosave options, camera and mouse speeds, display and quality options, and
 * two sets of input bindings. Each member is built once, when the class is statically initialised,
 * as a UserPrefsKeys<T> whose T is the setting's value type (float, bool, int or string). Its
 * constructor receives a name string that `nameof` takes from the member itself. Callers reach
 * every key through the class name, so no instance of PCUserPrefsKeys is needed to use them.
 */
namespace IXRANEX
{
    /// <summary>
    /// The class adds only static members to its UserPrefsKeys base, so it holds no per-instance
    /// state of its own.
    /// </summary>
    public class PCUserPrefsKeys : UserPrefsKeys
    {
        /// <summary>
        /// The volume levels are floats, one per audio group: music, master, SFX and ambient.
        /// Because the string comes from `nameof`, the stored name is the member name exactly as
        /// spelled, so renaming a property also changes the string its key is built with.
        /// </summary>
        public static UserPrefsKeys<float> AudioGrouplMusicKey { get; } = new UserPrefsKeys<float>(nameof(AudioGrouplMusicKey));

        public static UserPrefsKeys<float> AudioGroupMasterKey { get; } = new UserPrefsKeys<float>(nameof(AudioGroupMasterKey));

        public static UserPrefsKeys<float> AudioGroupSFXKey { get; } = new UserPrefsKeys<float>(nameof(AudioGroupSFXKey));

        public static UserPrefsKeys<float> AudioGroupAmbientKey { get; } = new UserPrefsKeys<float>(nameof(AudioGroupAmbientKey));

        /// <summary>
        /// The mute flags are bools and form a second set with the same four groups as the float
        /// volume levels above, so each group has both a level and a mute setting.
        /// </summary>
        public static UserPrefsKeys<bool> AudioGroupMusicMuteKey { get; } = new UserPrefsKeys<bool>(nameof(AudioGroupMusicMuteKey));

        public static UserPrefsKeys<bool> AudioGroupMasterMuteKey { get; } = new UserPrefsKeys<bool>(nameof(AudioGroupMasterMuteKey));

        public static UserPrefsKeys<bool> AudioGroupSFXMuteKey { get; } = new UserPrefsKeys<bool>(nameof(AudioGroupSFXMuteKey));

        public static UserPrefsKeys<bool> AudioGroupAmbientMuteKey { get; } = new UserPrefsKeys<bool>(nameof(AudioGroupAmbientMuteKey));

        /// <summary>
        /// Unlike its neighbours, this key is built from `nameof(UserPrefsKeys)`, so its name
        /// string is the base class's name rather than "GameIDKey". Renaming GameIDKey leaves that
        /// string unchanged, while renaming the base class would change it.
        /// </summary>
        public static UserPrefsKeys<int> GameIDKey { get; } = new UserPrefsKeys<int>(nameof(UserPrefsKeys));

        /// <summary>
        /// The number of autosave slots and the autosave frequency are stored as ints. The separate
        /// bool GameplayEnabledAutoSaves below holds the on/off state, so these two counts can keep
        /// their values while autosaving is off.
        /// </summary>
        public static UserPrefsKeys<int> AutoSaveSlotsKey { get; } = new UserPrefsKeys<int>(nameof(AutoSaveSlotsKey));

        public static UserPrefsKeys<int> AutoSaveFrequencyKey { get; } = new UserPrefsKeys<int>(nameof(AutoSaveFrequencyKey));

        /// <summary>
        /// Stores an index, an int, rather than the scale value itself, so whatever reads it must
        /// resolve the index against a list kept elsewhere.
        /// </summary>
        public static UserPrefsKeys<int> GameplayUserInterfaceScaleKeyIndex { get; } = new UserPrefsKeys<int>(nameof(GameplayUserInterfaceScaleKeyIndex));

        public static UserPrefsKeys<bool> GameplayEnabledAutoSaves { get; } = new UserPrefsKeys<bool>(nameof(GameplayEnabledAutoSaves));

        public static UserPrefsKeys<bool> OnboardingSkippedKey { get; } = new UserPrefsKeys<bool>(nameof(OnboardingSkippedKey));

        /// <summary>
        /// Camera speed, zoom speed and mouse sensitivity are continuous values, so they are typed
        /// float, while choice-like settings such as UserSexKey and ButtonColorIndex below are
        /// typed int.
        /// </summary>
        public static UserPrefsKeys<float> CameraSpeedKey { get; } = new UserPrefsKeys<float>(nameof(CameraSpeedKey));

        public static UserPrefsKeys<float> ZoomSpeedKey { get; } = new UserPrefsKeys<float>(nameof(ZoomSpeedKey));

        public static UserPrefsKeys<float> MouseSensitivityKey { get; } = new UserPrefsKeys<float>(nameof(MouseSensitivityKey));

        public static UserPrefsKeys<int> UserSexKey { get; } = new UserPrefsKeys<int>(nameof(UserSexKey));

        public static UserPrefsKeys<bool> AmPmTimeFormat { get; } = new UserPrefsKeys<bool>(nameof(AmPmTimeFormat));

        public static UserPrefsKeys<int> ButtonColorIndex { get; } = new UserPrefsKeys<int>(nameof(ButtonColorIndex));

        /// <summary>
        /// The window mode is an int, while the resolution on the next line is the one display
        /// setting typed as string, so any code that reads or writes it must handle a text value
        /// rather than a number.
        /// </summary>
        public static UserPrefsKeys<int> VideoGroupWindowModeKey { get; } = new UserPrefsKeys<int>(nameof(VideoGroupWindowModeKey));

        public static UserPrefsKeys<string> VideoGroupResolutionKey { get; } = new UserPrefsKeys<string>(nameof(VideoGroupResolutionKey));

        public static UserPrefsKeys<float> VideoGroupBrightness { get; } = new UserPrefsKeys<float>(nameof(VideoGroupBrightness));

        public static UserPrefsKeys<float> VideoGroupObjectsDrawDistance { get; } = new UserPrefsKeys<float>(nameof(VideoGroupObjectsDrawDistance));

        public static UserPrefsKeys<float> VideoGroupFoliageDrawDistance { get; } = new UserPrefsKeys<float>(nameof(VideoGroupFoliageDrawDistance));

        /// <summary>
        /// Terrain pixel error, fog-of-war sample count and fog-of-war animation are stored as
        /// ints, while the draw distances above are floats.
        /// </summary>
        public static UserPrefsKeys<int> VideoGroupTerrainPixelError { get; } = new UserPrefsKeys<int>(nameof(VideoGroupTerrainPixelError));

        public static UserPrefsKeys<int> VideoGroupFogOfWarSamples { get; } = new UserPrefsKeys<int>(nameof(VideoGroupFogOfWarSamples));

        public static UserPrefsKeys<int> VideoFogOfWarAnimation { get; } = new UserPrefsKeys<int>(nameof(VideoFogOfWarAnimation));

        /// <summary>
        /// The shadow resolution (int) and the shadows on/off flag (bool) are separate keys, so a
        /// resolution can stay stored while shadows are switched off. The water reflections
        /// settings below follow the same resolution-plus-flag split.
        /// </summary>
        public static UserPrefsKeys<int> VideoGroupMainLightShadowsResolution { get; } = new UserPrefsKeys<int>(nameof(VideoGroupMainLightShadowsResolution));

        public static UserPrefsKeys<bool> VideoGroupShadowsEnabled { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupShadowsEnabled));

        public static UserPrefsKeys<int> VideoGroupWaterReflectionsResolution { get; } = new UserPrefsKeys<int>(nameof(VideoGroupWaterReflectionsResolution));

        public static UserPrefsKeys<bool> VideoGroupWaterReflectionsEnabled { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupWaterReflectionsEnabled));

        public static UserPrefsKeys<float> VideoGroupWeatherQuality { get; } = new UserPrefsKeys<float>(nameof(VideoGroupWeatherQuality));

        public static UserPrefsKeys<int> VideoGroupTextureQuality { get; } = new UserPrefsKeys<int>(nameof(VideoGroupTextureQuality));

        /// <summary>
        /// The FX and grass quality settings each come as a bool Enabled flag plus an int Index, so
        /// a chosen quality index is kept apart from whether that feature is on.
        /// </summary>
        public static UserPrefsKeys<bool> VideoGroupFXQualityEnabled { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupFXQualityEnabled));

        public static UserPrefsKeys<int> VideoGroupFXQualityIndex { get; } = new UserPrefsKeys<int>(nameof(VideoGroupFXQualityIndex));

        public static UserPrefsKeys<bool> VideoGroupGrassQualityEnabled { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupGrassQualityEnabled));

        public static UserPrefsKeys<int> VideoGroupGrassQualityIndex { get; } = new UserPrefsKeys<int>(nameof(VideoGroupGrassQualityIndex));

        /// <summary>
        /// The vsync count and anti-aliasing are ints. Ambient occlusion, chromatic aberration,
        /// bloom and birds below are plain on/off bools.
        /// </summary>
        public static UserPrefsKeys<int> VideoGroupVsyncCount { get; } = new UserPrefsKeys<int>(nameof(VideoGroupVsyncCount));

        public static UserPrefsKeys<int> VideoGroupAntiAliasing { get; } = new UserPrefsKeys<int>(nameof(VideoGroupAntiAliasing));

        public static UserPrefsKeys<bool> VideoGroupAmbientOcclusion { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupAmbientOcclusion));

        public static UserPrefsKeys<bool> VideoGroupChromaticAberration { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupChromaticAberration));

        public static UserPrefsKeys<bool> VideoGroupBloom { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupBloom));

        public static UserPrefsKeys<bool> VideoGroupBirds { get; } = new UserPrefsKeys<bool>(nameof(VideoGroupBirds));

        public static UserPrefsKeys<bool> VideoLockCursor { get; } = new UserPrefsKeys<bool>(nameof(VideoLockCursor));

        /// <summary>
        /// This flag is a bool, separate from the individual video keys, so it can be read without
        /// looking at any of them.
        /// </summary>
        public static UserPrefsKeys<bool> VideoSettingsSetWhile1stRun { get; } = new UserPrefsKeys<bool>(nameof(VideoSettingsSetWhile1stRun));


        // Input
        public static UserPrefsKeys<string> InputActionPauseTimeKey = new UserPrefsKeys<string>(nameof(InputActionPauseTimeKey));
        /// <summary>
        /// From here on the members are public static fields rather than get-only auto-properties
        /// like those above. C# therefore lets other code assign a different
        /// UserPrefsKeys&lt;string&gt; instance to them at runtime. Every binding is typed string,
        /// so the stored value is text and not a numeric key code.
        /// </summary>
        public static UserPrefsKeys<string> InputActionSpeedUpTimeKey = new UserPrefsKeys<string>(nameof(InputActionSpeedUpTimeKey));
        public static UserPrefsKeys<string> InputActionSlowDownTimeKey = new UserPrefsKeys<string>(nameof(InputActionSlowDownTimeKey));
        public static UserPrefsKeys<string> InputActionPlaceFlagKey = new UserPrefsKeys<string>(nameof(InputActionPlaceFlagKey));
        public static UserPrefsKeys<string> InputActionZoomInKey = new UserPrefsKeys<string>(nameof(InputActionZoomInKey));
        public static UserPrefsKeys<string> InputActionZoomOutKey = new UserPrefsKeys<string>(nameof(InputActionZoomOutKey));
        public static UserPrefsKeys<string> InputActionRotateCameraLeftKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraLeftKey));
        public static UserPrefsKeys<string> InputActionRotateCameraRightKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraRightKey));
        public static UserPrefsKeys<string> InputActionRotateCameraUpKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraUpKey));
        public static UserPrefsKeys<string> InputActionRotateCameraDownKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraDownKey));
        public static UserPrefsKeys<string> InputActionMoveCameraLeftKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraLeftKey));
        public static UserPrefsKeys<string> InputActionMoveCameraRightKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraRightKey));
        public static UserPrefsKeys<string> InputActionMoveCameraForwardKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraForwardKey));
        public static UserPrefsKeys<string> InputActionMoveCameraBackwardKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraBackwardKey));

        /// <summary>
        /// The primary bindings list contains 31 actions in total: 14 for time control, flag
        /// placement, zoom and camera movement, and 17 for menus, time speeds, UI panel toggles,
        /// event navigation, building rotation and quick save/load.
        /// </summary>
        public static UserPrefsKeys<string> InputActionPauseMenuKey = new UserPrefsKeys<string>(nameof(InputActionPauseMenuKey));
        public static UserPrefsKeys<string> InputActionTimeSpeed1Key = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed1Key));
        public static UserPrefsKeys<string> InputActionTimeSpeed2Key = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed2Key));
        public static UserPrefsKeys<string> InputActionTimeSpeed3Key = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed3Key));
        public static UserPrefsKeys<string> InputActionToggleLawTreeKey = new UserPrefsKeys<string>(nameof(InputActionToggleLawTreeKey));
        public static UserPrefsKeys<string> InputActionToggleTechTreeKey = new UserPrefsKeys<string>(nameof(InputActionToggleTechTreeKey));
        public static UserPrefsKeys<string> InputActionToggleDistrictsKey = new UserPrefsKeys<string>(nameof(InputActionToggleDistrictsKey));
        public static UserPrefsKeys<string> InputActionToggleBuildingsToolbarKey = new UserPrefsKeys<string>(nameof(InputActionToggleBuildingsToolbarKey));
        public static UserPrefsKeys<string> InputActionToggleQuestsKey = new UserPrefsKeys<string>(nameof(InputActionToggleQuestsKey));
        public static UserPrefsKeys<string> InputActionToggleFiltersKey = new UserPrefsKeys<string>(nameof(InputActionToggleFiltersKey));
        public static UserPrefsKeys<string> InputActionToggleClanSummaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleClanSummaryKey));
        public static UserPrefsKeys<string> InputActionToggleClanRelationsKey = new UserPrefsKeys<string>(nameof(InputActionToggleClanRelationsKey));
        public static UserPrefsKeys<string> InputActionToggleChangeLeaderKey = new UserPrefsKeys<string>(nameof(InputActionToggleChangeLeaderKey));
        public static UserPrefsKeys<string> InputActionGoToLastEventKey = new UserPrefsKeys<string>(nameof(InputActionGoToLastEventKey));
        public static UserPrefsKeys<string> InputActionRotateBuildingKey = new UserPrefsKeys<string>(nameof(InputActionRotateBuildingKey));
        public static UserPrefsKeys<string> InputActionQuickSaveKey = new UserPrefsKeys<string>(nameof(InputActionQuickSaveKey));
        public static UserPrefsKeys<string> InputActionQuickLoadKey = new UserPrefsKeys<string>(nameof(InputActionQuickLoadKey));

        /// <summary>
        /// Every primary binding has a secondary twin in the same order, named by putting
        /// "Secondary" before "Key", so each action can hold two separate bound strings. When you
        /// add an action, add both keys to keep the two lists matched one for one.
        /// </summary>
        public static UserPrefsKeys<string> InputActionPauseTimeSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionPauseTimeSecondaryKey));
        public static UserPrefsKeys<string> InputActionSpeedUpTimeSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionSpeedUpTimeSecondaryKey));
        public static UserPrefsKeys<string> InputActionSlowDownTimeSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionSlowDownTimeSecondaryKey));
        public static UserPrefsKeys<string> InputActionPlaceFlagSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionPlaceFlagSecondaryKey));
        public static UserPrefsKeys<string> InputActionZoomInSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionZoomInSecondaryKey));
        public static UserPrefsKeys<string> InputActionZoomOutSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionZoomOutSecondaryKey));
        public static UserPrefsKeys<string> InputActionRotateCameraLeftSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraLeftSecondaryKey));
        public static UserPrefsKeys<string> InputActionRotateCameraRightSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraRightSecondaryKey));
        public static UserPrefsKeys<string> InputActionRotateCameraUpSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraUpSecondaryKey));
        public static UserPrefsKeys<string> InputActionRotateCameraDownSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionRotateCameraDownSecondaryKey));
        public static UserPrefsKeys<string> InputActionMoveCameraLeftSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraLeftSecondaryKey));
        public static UserPrefsKeys<string> InputActionMoveCameraRightSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraRightSecondaryKey));
        public static UserPrefsKeys<string> InputActionMoveCameraForwardSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraForwardSecondaryKey));
        public static UserPrefsKeys<string> InputActionMoveCameraBackwardSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionMoveCameraBackwardSecondaryKey));

        /// <summary>
        /// These 17 secondary keys mirror the second group of primary keys, running from
        /// InputActionPauseMenuKey through InputActionQuickLoadKey.
        /// </summary>
        public static UserPrefsKeys<string> InputActionPauseMenuSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionPauseMenuSecondaryKey));
        public static UserPrefsKeys<string> InputActionTimeSpeed1SecondaryKey = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed1SecondaryKey));
        public static UserPrefsKeys<string> InputActionTimeSpeed2SecondaryKey = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed2SecondaryKey));
        public static UserPrefsKeys<string> InputActionTimeSpeed3SecondaryKey = new UserPrefsKeys<string>(nameof(InputActionTimeSpeed3SecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleLawTreeSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleLawTreeSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleTechTreeSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleTechTreeSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleDistrictsSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleDistrictsSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleBuildingsToolbarSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleBuildingsToolbarSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleQuestsSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleQuestsSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleFiltersSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleFiltersSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleClanSummarySecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleClanSummarySecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleClanRelationsSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleClanRelationsSecondaryKey));
        public static UserPrefsKeys<string> InputActionToggleChangeLeaderSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionToggleChangeLeaderSecondaryKey));
        public static UserPrefsKeys<string> InputActionGoToLastEventSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionGoToLastEventSecondaryKey));
        public static UserPrefsKeys<string> InputActionRotateBuildingSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionRotateBuildingSecondaryKey));
        public static UserPrefsKeys<string> InputActionQuickSaveSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionQuickSaveSecondaryKey));
        public static UserPrefsKeys<string> InputActionQuickLoadSecondaryKey = new UserPrefsKeys<string>(nameof(InputActionQuickLoadSecondaryKey));
    }
}
