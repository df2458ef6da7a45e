/*
 * Turns input from the first Rewired player into properties and C# events, and switches which
 * Rewired map categories are enabled. Each Update, unless a registered blocker reports blocking,
 * polls time controls, UI and hotkey actions, throttled UI axes, quick save and load and the
 * scroll wheel, raising an event for each matching press; most properties read Rewired whenever
 * they are asked. A stack of contexts, each owned by the GameObject that enabled it, picks the
 * single primary category, and counted secondary contexts layer on top. Rebindable keyboard
 * actions keep defaults read in Start, before saved preferences overwrite the maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Rewired;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IXRANEX;

namespace PC.PCInput
{
    /// <summary>
    /// Scene component, serialized through Odin's SerializedMonoBehaviour, that implements
    /// IInputManager. Other objects read its properties and subscribe to its events. The Rewired
    /// player every query reads is assigned in Awake, so nothing here should be queried before
    /// Awake has run.
    /// </summary>
    public class PCInputManager : SerializedMonoBehaviour, IInputManager
    {
        /// <summary>
        /// Raw values of the secondary axes and zoom, read by action name each time they are asked.
        /// They reflect the current frame with no smoothing, and they are not gated by external
        /// blockers.
        /// </summary>
        public float SecondaryHorizontal => Player.GetAxisRaw(SecondaryHorizontalName);
        public float SecondaryVertical => Player.GetAxisRaw(SecondaryVerticalName);
        public float ZoomCamera => Player.GetAxisRaw(ZoomCameraName);
        /// <summary>
        /// Action and axis names looked up in the Rewired configuration. Because the backing fields
        /// are serialized, a value set in the inspector replaces the default string. Each name must
        /// match an action defined in Rewired, or lookups by that name will match no action.
        /// </summary>
        [field: SerializeField] public string TogglePauseUnpauseTimeActionName { get; } = "TogglePauseUnpauseTimeActionName";
        [field: SerializeField] public string ToggleBuildingsPanel { get; } = "ToggleBuildingsPanel";
        [field: SerializeField] public string ToggleBuildingsToolbar { get; } = "ToggleBuildingsToolbar";
        [field: SerializeField] public string ToggleCitizensPanelActionName { get; } = "ToggleCitizensPanelActionName";
        [field: SerializeField] public string FocusTimePanelActionName { get; } = "FocusTimePanelActionName";
        [field: SerializeField] public string NextBuildingActionName { get; } = "NextBuildingActionName";
        [field: SerializeField] public string PreviousBuildingActionName { get; } = "PreviousBuildingActionName";
        [field: SerializeField] public string MassGatheringActionName { get; } = "MassGathering";
        [field: SerializeField] public string DeleteActionName { get; } = "Delete";
        [field: SerializeField] public string KeyboardHorizontalAxisName { get; } = "KeyboardHorizontal";
        [field: SerializeField] public string KeyboardVerticalAxisName { get; } = "KeyboardVertical";
        [field: SerializeField] public string GamepadHorizontalAxisName { get; } = "GamepadHorizontal";
        [field: SerializeField] public string GamepadVerticalAxisName { get; } = "GamepadVertical";
        [field: SerializeField] public string GamepadCursorModeHorizontalAxisName { get; } = "GamepadCursorModeHorizontal";
        [field: SerializeField] public string GamepadCursorModeVerticalAxisName { get; } = "GamepadCursorModeVertical";
        [field: SerializeField] public string RotateCameraLeft { get; } = "RotateCameraLeft";
        [field: SerializeField] public string RotateCameraRight { get; } = "RotateCameraRight";
        [field: SerializeField] public string RotateCameraUp { get; } = "RotateCameraUp";
        [field: SerializeField] public string RotateCameraDown { get; } = "RotateCameraDown";
        [field: SerializeField] public string SpeedUpMoveActionName { get; } = "SpeedUpMove";
        [field: SerializeField] public string PanningActionName { get; } = "Panning";
        [field: SerializeField] public string UISubmit { get; } = "UISubmit";
        [field: SerializeField] public string UICancel { get; } = "UICancel";
        [field: SerializeField] public string CancelFlagActionName { get; } = "CancelFlag";
        [field: SerializeField] public string UIHorizontal { get; } = "UIHorizontal";
        [field: SerializeField] public string UIVertical { get; } = "UIVertical";
        [field: SerializeField] public string MouseLeftButtonActionName { get; } = "MouseLeftButton";
        [field: SerializeField] public string MouseRightButtonActionName { get; } = "MouseRightButton";
        [field: SerializeField] public string MouseMiddleButtonActionName { get; } = "MouseMiddleButton";
        [field: SerializeField] public string MouseRotationActionName { get; } = "MouseRotation";
        [field: SerializeField] public string PauseTime { get; } = "PauseTime";
        [field: SerializeField] public string PlayTime { get; } = "PlayTime";
        [field: SerializeField] public string FastForwardTime { get; } = "FastForwardTime";
        [field: SerializeField] public string SlowDownTime { get; } = "SlowDownTime";
        [field: SerializeField] public string CycleThroughTimeSpeed { get; } = "CycleThroughTimeSpeed";
        [field: SerializeField] public string ShowHideDebugConsole { get; } = "ShowHideDebugConsole";
        [field: SerializeField] public string UIToggleVisiblility { get; } = "UIToggleVisiblility";
        /// <summary>
        /// Besides feeding SecondaryHorizontal and SecondaryVertical, these two names are used in
        /// UpdateUIAxes to measure how long the secondary axes have been held.
        /// </summary>
        [field: SerializeField] public string SecondaryHorizontalName { get; } = "SecondaryHorizontal";
        [field: SerializeField] public string SecondaryVerticalName { get; } = "SecondaryVertical";
        [field: SerializeField] public string ZoomCameraName { get; } = "ZoomCamera";
        [field: SerializeField] public string ToolbarSelectionName { get; } = "ToolbarSelection";
        [field: SerializeField] public string ToggleGamepadDebugInfoName { get; } = "ToggleGamepadDebugInfo";
        [field: SerializeField] public string ToggleCLIConsoleName { get; } = "ToggleCLIConsole";
        [field: SerializeField] public string ToggleCLIConsoleCombo1Name { get; } = "ToggleCLIConsoleCombo1";
        [field: SerializeField] public string ToggleCLIConsoleCombo2Name { get; } = "ToggleCLIConsoleCombo2";
        [field: SerializeField] public string QuickSave { get; } = "QuickSave";
        [field: SerializeField] public string QuickLoad { get; } = "QuickLoad";
        [field: SerializeField] public string GamepadSpecialActionName { get; } = "GamepadSpecialAction";
        [field: SerializeField] public string EnterTooltipRegionName { get; } = "EnterTooltipRegion";
        [field: SerializeField] public string EnterTooltipRegionAlternativeName { get; } = "EnterTooltipRegionAlternative";
        [field: SerializeField] public string PauseMenu { get; } = "PauseMenu";
        [field: SerializeField] public string ToggleClusterDivideMode { get; } = "ToggleClusterDivideMode";
        [field: SerializeField] public string ActivateClusterToTransfer { get; } = "ActivateClusterToTransfer";
        [field: SerializeField] public string CloseAllTooltips { get; } = "CloseAllTooltips";
        [field: SerializeField] public string ToggleTooltips { get; } = "ToggleTooltips";
        [field: SerializeField] public string RotateBuilding { get; } = "RotateBuilding";
        [field: SerializeField] public string MouseRotateBuilding { get; } = "MouseRotateBuilding";
        [field: SerializeField] public string ToggleCursorModeActionName { get; } = "ToggleCursorMode";
        [field: SerializeField] public string KeyboardUICancelActionName { get; } = "KeyboardUICancel";
        [field: SerializeField] public string ToggleFPSCounterName { get; } = "ToggleFPSCounter";
        [field: SerializeField] public string TimeSpeed1 { get; } = "TimeSpeed1";
        [field: SerializeField] public string TimeSpeed2 { get; } = "TimeSpeed2";
        [field: SerializeField] public string TimeSpeed3 { get; } = "TimeSpeed3";
        [field: SerializeField] public string ToggleLawTree { get; } = "ToggleLawTree";
        [field: SerializeField] public string ToggleTechTree { get; } = "ToggleTechTree";
        [field: SerializeField] public string ToggleFilters { get; } = "ToggleFilters";
        [field: SerializeField] public string OpenQuests { get; } = "OpenQuests";
        [field: SerializeField] public string CloseQuests { get; } = "CloseQuests";
        [field: SerializeField] public string ToggleDistricts { get; } = "ToggleDistricts";
        [field: SerializeField] public string ToggleClanSummary { get; } = "ToggleClanSummary";
        [field: SerializeField] public string ToggleClanRelations { get; } = "ToggleClanRelations";
        [field: SerializeField] public string ToggleChangeLeader { get; } = "ToggleChangeLeader";
        [field: SerializeField] public string GoToLastEvent { get; } = "GoToLastEvent";
        [field: SerializeField] public string NextObjectOnCarousel { get; } = "NextObjectOnCarousel";
        [field: SerializeField] public string PreviousObjectOnCarousel { get; } = "PreviousObjectOnCarousel";
        [field: SerializeField] public string ConfirmCarouselChoice { get; } = "ConfirmCarouselChoice";
        [field: SerializeField] public string DebugInstantBuild { get; } = "DebugInstantBuild";
        [field: SerializeField] public string LoadingScreenESCHandling { get; } = "LoadingScreenESCHandling";
        [field: SerializeField] public string NextBuilding { get; } = "NextBuilding";
        [field: SerializeField] public string PreviousBuilding { get; } = "PreviousBuilding";
        [field: SerializeField] public string FirstEventChoice { get; } = "FirstEventChoice";
        [field: SerializeField] public string SecondEventChoice { get; } = "SecondEventChoice";
        [field: SerializeField] public string ThirdEventChoice { get; } = "ThirdEventChoice";
        [field: SerializeField] public string FourthEventChoice { get; } = "FourthEventChoice";
        [field: SerializeField] public string FifthEventChoice { get; } = "FifthEventChoice";
        [field: SerializeField] public string ConfirmEventChoice { get; } = "ConfirmEventChoice";
        [field: SerializeField] public string HigherSelectable { get; } = "HigherSelectable";
        [field: SerializeField] public string LowerSelectable { get; } = "LowerSelectable";
        [field: SerializeField] public string IncreaseSeed { get; } = "IncreaseSeed";
        [field: SerializeField] public string DecreaseSeed { get; } = "DecreaseSeed";
        [field: SerializeField] public string MainMenuSubmit { get; } = "MainMenuSubmit";
        [field: SerializeField] public string ShowKeyShortcuts { get; } = "ShowKeyShortcuts";

        /// <summary>
        /// Rate limit for UI axis events, in events per second. At 5 the minimum gap is 1/5 = 0.2
        /// s. A value of 0 makes the gap infinite in float arithmetic, so no UI axis event would
        /// ever be raised.
        /// </summary>
        [SerializeField] private float m_InputActionsPerSecond = 5f;
        /// <summary>
        /// Unscaled time copied at the start of each Update, so throttling keeps working while game
        /// time is paused or scaled.
        /// </summary>
        private float time;
        /// <summary>
        /// Time the last UI axis event was raised; compared with time to enforce
        /// m_InputActionsPerSecond.
        /// </summary>
        private float m_PrevActionTime;
        /// <summary>
        /// Objects that can suppress the per-frame polling in Update and the camera rotation
        /// queries. Registration skips duplicates.
        /// </summary>
        private List<IExternalInputBlocker> ExternalInputBlockers = new List<IExternalInputBlocker>();
        /// <summary>
        /// Seconds an axis must stay active before GameplayAxisDirectionHeld or
        /// SecondaryAxisDirectionHeld report true and turn on the hold-based speed-up.
        /// </summary>
        private float AxisHoldTreshold = 1f;
        private float AxisDirectionSwitchBuffer = 0.01f;

        /// <summary>
        /// Maps each input context to the name of the Rewired map category it switches.
        /// ResetInputContext indexes this with every value of EInputContext, so any enum member
        /// without an entry here would make that indexer throw KeyNotFoundException.
        /// </summary>
        private Dictionary<EInputContext, string> ContextMap = new()
        {
            { EInputContext.Default, "Default" },
            { EInputContext.Standard, "Standard" },
            { EInputContext.UIStandard, "UIStandard" },
            { EInputContext.UIScroll, "UIScroll" },
            { EInputContext.UITechLawTree, "UITechLawTree" },
            { EInputContext.ClustersView, "ClustersView" },
            { EInputContext.SecondaryGamepadCursor, "SecondaryGamepadCursor" },
            { EInputContext.UIGameplay, "UIGameplay" },
            { EInputContext.SecondaryMainPauseMenus, "SecondaryMainPauseMenus" },
            { EInputContext.SecondaryToolbarSelection, "SecondaryToolbarSelection" },
            { EInputContext.SecondaryPauseMenuOnEsc, "SecondaryPauseMenuOnEsc" },
            { EInputContext.Empty, "Empty" },
            { EInputContext.SecondaryClanInfo, "SecondaryClanInfo" },
            { EInputContext.SecondaryCarousel, "SecondaryCarousel" },
            { EInputContext.LoadingScreen, "LoadingScreen" },
            { EInputContext.SecondaryChangeBuildings, "SecondaryChangeBuildings" },
            { EInputContext.SecondaryEventsWindow, "SecondaryEventsWindow" },
            { EInputContext.CameraMovementOnly, "CameraMovementOnly" }
        };

        /// <summary>
        /// Primary contexts in the order they were enabled, each paired with the GameObject that
        /// enabled it. The last entry is the current context. The GameObject is the handle used to
        /// disable an entry, and one GameObject may own at most one entry.
        /// </summary>
        public List<KeyValuePair<EInputContext, GameObject>> ContextStack { get; } = new();
        /// <summary>
        /// The primary context whose map category is enabled. It falls back to Standard when the
        /// stack empties or is reset.
        /// </summary>
        public EInputContext CurrentContext { get; private set; } = EInputContext.Standard;

        /// <summary>
        /// One binding helper per rebindable action, filled in Awake. The list keeps the order of
        /// GatherCustomizableInputActions, and lookups by action name take the first match.
        /// </summary>
        public List<PCInputActionBindingHelper> CustomizableActionsAndMapCategories { get; private set; } = new List<PCInputActionBindingHelper>();
        
        /// <summary>
        /// Works as a count: the same context may appear several times, and its maps stay on until
        /// every matching entry has been removed.
        /// </summary>
        private List<EInputContext> ActiveSecondaryInputContexts = new();
        
        #region Axis
        
        /// <summary>
        /// Last nonzero wheel value seen, reset to zero when the wheel stops. UpdateScrollWheel
        /// compares against it so that a steady value raises only one event.
        /// </summary>
        public float PreviousScrollWheel;
        /// <summary>
        /// Unscaled time when the mouse rotate-building action went down; used on release to tell a
        /// quick click from a drag.
        /// </summary>
        public float RotateBuildingButtonPressTime;
        
        /// <summary>
        /// Player Input Axis State.
        /// </summary>
        public float HorizontalAxisRaw => Player.GetAxisRaw(IsTrailerJoystick ? GamepadHorizontalAxisName : KeyboardHorizontalAxisName);

        /// <summary>
        /// Movement axes come from the gamepad axis names while the last active controller was a
        /// joystick, and from the keyboard axis names otherwise. The switch is IsTrailerJoystick,
        /// which AdaptToNewController sets.
        /// </summary>
        public float VerticalAxisRaw => Player.GetAxisRaw(IsTrailerJoystick ? GamepadVerticalAxisName : KeyboardVerticalAxisName);

        /// <summary>
        /// The gamepad cursor axes read 0 whenever the last active controller was not a joystick,
        /// so keyboard or mouse use never moves the gamepad cursor.
        /// </summary>
        public float GamepadCursorHorizontalAxisRaw => IsJoystick ? Player.GetAxisRaw(GamepadCursorModeHorizontalAxisName) : 0.0f;

        public float GamepadCursorVerticalAxisRaw => IsJoystick ? Player.GetAxisRaw(GamepadCursorModeVerticalAxisName) : 0.0f;
        
        
        /// <summary>
        /// Raw key states from Unity's legacy Input rather than Rewired, so they ignore map
        /// categories, rebinding and external blockers.
        /// </summary>
        public bool IsKeypadPlusButton => Input.GetKey(KeyCode.KeypadPlus);
        public bool IsKeypadMinusButton => Input.GetKey(KeyCode.KeypadMinus);

        public bool IsPlusButton => Input.GetKey(KeyCode.Plus);
        public bool IsMinusButton => Input.GetKey(KeyCode.Minus);

        public bool IsLeftControl => Input.GetKey(KeyCode.LeftControl);

        public bool IsRightControl => Input.GetKey(KeyCode.RightControl);

        /// <summary>
        /// Player Camera Rotation State.
        /// </summary>
        public bool IsRotateRight => !IsAnyExternalBlockerActive() && Player.GetAnyButton() && Player.GetButton(RotateCameraRight);
        /// <summary>
        /// Camera rotation reports false while any external blocker is active. Player.GetAnyButton
        /// is checked first, so the named lookup only runs when some button is held.
        /// </summary>
        public bool IsRotateLeft => !IsAnyExternalBlockerActive() && Player.GetAnyButton() && Player.GetButton(RotateCameraLeft);
        public bool IsRotateUp => !IsAnyExternalBlockerActive() && Player.GetAnyButton() && Player.GetButton(RotateCameraUp);
        public bool IsRotateDown => !IsAnyExternalBlockerActive() && Player.GetAnyButton() && Player.GetButton(RotateCameraDown);

        /// <summary>
        /// Player UI Button Input State.
        /// </summary>
        public bool IsSubmit => Player.GetAnyButton() && Player.GetButton(UISubmit) && InputMode == EInputMode.Standard;

        /// <summary>
        /// Submit queries report true only in EInputMode.Standard. In any other mode the same press
        /// reads as false here, although UpdateUIInput may still route it.
        /// </summary>
        public bool IsSubmitDown => Player.GetAnyButtonDown() && Player.GetButtonDown(UISubmit) && InputMode == EInputMode.Standard;

        public bool IsSubmitUp => Player.GetAnyButtonUp() && Player.GetButtonUp(UISubmit) && InputMode == EInputMode.Standard;

        /// <summary>
        /// True on a frame where some button went down while either cancel action is held, whatever
        /// InputMode is. The cancel check is GetButton, not GetButtonDown, so pressing a different
        /// button while cancel is held also counts.
        /// </summary>
        public bool IsCancelAnyMode => Player.GetAnyButtonDown() && (Player.GetButton(UICancel) || (Player.GetButton(KeyboardUICancelActionName)));

        public bool IsCancel => IsCancelAnyMode && InputMode == EInputMode.Standard;

        public bool IsCancelDown => Player.GetAnyButtonDown() && Player.GetButtonDown(UICancel) && InputMode == EInputMode.Standard;

        /// <summary>
        /// A long press of the gamepad cancel action, or an ordinary press of the keyboard cancel
        /// action, counts as a long cancel; both count only in Standard mode.
        /// </summary>
        public bool IsCancelLongDown => (Player.GetButtonLongPressDown(UICancel) || Player.GetButtonDown(KeyboardUICancelActionName)) && InputMode == EInputMode.Standard;
        
        /// <summary>
        /// Seconds the cancel action has been held, converted from the double Rewired returns.
        /// </summary>
        public float UICancelHoldTime => (float)Player.GetButtonTimePressed(UICancel);


        public bool IsDelete => Player.GetAnyButton() && Player.GetButton(DeleteActionName);

        public bool IsMouseRotation => Player.GetAnyButton() && Player.GetButton(MouseRotationActionName);
        public bool IsSpeedUpMoveButton => Player.GetAnyButton() && Player.GetButton(SpeedUpMoveActionName);

        public bool IsPanning => Player.GetAnyButton() && Player.GetButton(PanningActionName);

        /// <summary>
        /// Kept for other components; it changes only through SetUIMovementMode.
        /// </summary>
        public bool IsInUIMovementMode { get; private set; }

        /// <summary>
        /// Flipped together with raising EventToggleGamepadDebugInfo, which carries the new value.
        /// </summary>
        public bool ShowGamepadDebugInfo { get; private set; }

        /// <summary>
        /// Mouse Buttons State.
        /// </summary>
        public Vector3 MousePosition => new Vector3(Player.controllers.Mouse.screenPosition.x, Player.controllers.Mouse.screenPosition.y);
        
        
        /// <summary>
        /// Raw value of the mouse controller's axis at index 0, read on each access; MouseAxis
        /// caches it together with index 1.
        /// </summary>
        public float MouseXAxis => Player.controllers.Mouse.Axes[0].value;
        
        
        public float MouseYAxis => Player.controllers.Mouse.Axes[1].value;

        /// <summary>
        /// Per-frame cache behind MouseAxis, cleared at the end of Update.
        /// </summary>
        private Vector2 mouseAxis = Vector2.zero;

        /// <summary>
        /// Reads both mouse axes on the first access in a frame and reuses them until Update clears
        /// the cache. A zero vector counts as empty, so while the mouse is still the axes are read
        /// again on every access.
        /// </summary>
        public Vector2 MouseAxis
        {
            get
            {
                if (mouseAxis.IsZero())
                    mouseAxis = new Vector2(MouseXAxis, MouseYAxis);
                return mouseAxis;
            }
        }

        /// <summary>
        /// Movement larger than this counts as deliberate interaction. For example, (2, 2) has a
        /// magnitude of about 2.83 and passes, while (1.5, 1.5) at about 2.12 does not.
        /// </summary>
        public float MouseAxisInteractionThreshold => 2.5f;

        public bool MouseAxisExceedsInteractionThreshold => MouseAxis.magnitude > MouseAxisInteractionThreshold;

        
        /// <summary>
        /// Raw value of the mouse axis at index 2, which UpdateScrollWheel treats as the wheel.
        /// </summary>
        public float MouseScrollWheel => Player.controllers.Mouse.Axes[2].value;

        /// <summary>
        /// Mouse button queries go through Rewired actions, so they follow map categories and
        /// rebinding, and they are not gated by external blockers.
        /// </summary>
        public bool IsMouseLeftButton => Player.GetAnyButton() && Player.GetButton(MouseLeftButtonActionName);

        public bool IsMouseLeftButtonUp => Player.GetAnyButtonUp() && Player.GetButtonUp(MouseLeftButtonActionName);

        public bool IsMouseLeftButtonDown => Player.GetAnyButtonDown() && Player.GetButtonDown(MouseLeftButtonActionName);

        public bool IsMouseRightButton => Player.GetAnyButton() && Player.GetButton(MouseRightButtonActionName);

        public bool IsMouseRightButtonUp => Player.GetAnyButtonUp() && Player.GetButtonUp(MouseRightButtonActionName);

        public bool IsMouseRightButtonDown => Player.GetAnyButtonDown() && Player.GetButtonDown(MouseRightButtonActionName);

        public bool IsMouseMiddleButton => Player.GetAnyButton() && Player.GetButton(MouseMiddleButtonActionName);

        public bool IsMouseMiddleButtonUp => Player.GetAnyButtonUp() && Player.GetButtonUp(MouseMiddleButtonActionName);

        public bool IsMouseMiddleButtonDown => Player.GetAnyButtonDown() && Player.GetButtonDown(MouseMiddleButtonActionName);

        /// <summary>
        /// Gamepad Special Input State.
        /// </summary>
        public bool IsGamepadSpecialAction => Player.GetAnyButtonDown() && Player.GetButtonDown(GamepadSpecialActionName);
        
        /// <summary>
        /// Each component is a raw axis value, so the vector is not normalized: with both axes at 1
        /// its length is about 1.41.
        /// </summary>
        public Vector2 MoveAxisRawVector => new Vector2(HorizontalAxisRaw, VerticalAxisRaw);

        /// <summary>
        /// List of events.
        /// </summary>
        public event Action FastForwardTimeButtonDown;
        /// <summary>
        /// Raised by the polling methods during Update, so handlers run inside this component's
        /// Update. ResetEvents drops the subscribers of many of these events.
        /// </summary>
        public event Action SlowDownTimeButtonDown;
        public event Action CycleThroughTimeSpeedButtonDown;
        public event Action ToggleBuildingPanel;
        public event Action ToggleBuildingsToolbarButtonDown;
        public event Action ToggleCitizensPanel;
        public event Action TogglePauseUnpauseTime;
        public event Action FocusTimePanel;
        public event Action SelectNextBuilding;
        public event Action SelectPreviousBuilding;
        public event Action MassGathering;
        public event Action UISubmitButtonDown;
        public event Action UICancelButtonDown;
        public event Action DebugCosnoleButtonDown;
        public event Action UIToggleVisiblilityButtonDown;
        /// <summary>
        /// Carries the UI axis value, which may be negative. It is raised at most once per throttle
        /// interval.
        /// </summary>
        public event Action<float> NonZeroUIHorizontal;
        public event Action<float> NonZeroUIVertical;
        public event Action EventUIDeepCancel;
        public event Action EventToolbarSelectionToggle;
        public event Action EventToolbarSelectionHidden;
        public event Action EventQuickSave;
        public event Action EventQuickLoad;
        /// <summary>
        /// Carries the value ShowGamepadDebugInfo has after the toggle.
        /// </summary>
        public event Action<bool> EventToggleGamepadDebugInfo;
        /// <summary>
        /// Carries true when the last active controller became a joystick, and false for mouse or
        /// keyboard; raised from AdaptToNewController.
        /// </summary>
        public event Action<bool> EventActiveControllerChangedToJoystick;
        public event Action EventToggleCLIConsole;
        public event Action EventEnterTooltipRegion;
        public event Action EventEnterTooltipRegionAlternative;
        public event Action EventPauseMenu;
        public event Action EventUICancelLongPress;
        public event Action CancelFlagButtonDown;
        public event Action ToggleClusterDivideModeButtonDown;
        public event Action ActivateClusterToTransferButtonDown;
        public event Action CloseAllTooltipsDoublePressDown;
        public event Action ToggleTooltipsLongPress;
        public event Action RotateBuildingButtonDown;
        public event Action EventToggleGamepadCursorButtonDown;
        public event Action EventToggleFPSCounter;
        public event Action EventTimeSpeed1ButtonDown;
        public event Action EventTimeSpeed2ButtonDown;
        public event Action EventTimeSpeed3ButtonDown;
        public event Action EventToggleLawTreeButtonDown;
        public event Action EventToggleTechTreeButtonDown;
        public event Action EventToggleFiltersButtonDown;
        public event Action EventOpenQuestsButtonDown;
        public event Action EventCloseQuestsButtonDown;
        public event Action EventToggleDistrictsButtonDown;
        public event Action EventToggleClanSummaryButtonDown;
        public event Action EventToggleClanRelationsButtonDown;
        public event Action EventToggleChangeLeaderButtonDown;
        public event Action EventGoToLastEventButtonDown;
        public event Action NextObjectOnCarouselButtonDown;
        public event Action PreviousObjectOnCarouselButtonDown;
        public event Action ConfirmCarouselChoiceButtonDown;
        public event Action DebugInstantBuildButtonDown;
        public event Action EventAnyButtonPressed;
        public event Action EventLoadingScreenESCHandling;
        public event Action EventNextBuildingButtonDown;
        public event Action EventPreviousBuildingButtonDown;
        public event Action EventFirstEventChoiceButtonDown;
        public event Action EventSecondEventChoiceButtonDown;
        public event Action EventThirdEventChoiceButtonDown;
        public event Action EventFourthEventChoiceButtonDown;
        public event Action EventFifthEventChoiceButtonDown;
        public event Action EventConfirmEventChoiceButtonDown;
        public event Action EventHigherSelectableButtonDown;
        public event Action EventLowerSelectableButtonDown;
        public event Action EventIncreaseSeedButtonDown;
        public event Action EventDecreaseSeedButtonDown;
        public event Action EventMainMenuSubmitButtonDown;
        public event Action EventShowKeyShortcutsButtonDown;
        public event Action EventShowKeyShortcutsButtonUp;


        /// <summary>
        /// Raised by UpdateScrollWheel: Up for a positive wheel value and Down for a negative one,
        /// once per change of value.
        /// </summary>
        public event Action EventScrollWheelDown;
        public event Action EventScrollWheelUp;

        #endregion

        /// <summary>
        /// Set together with IsTrailerJoystick in AdaptToNewController; gates the gamepad cursor
        /// axes. It stays false until Rewired first reports a controller change.
        /// </summary>
        public bool IsJoystick { get; private set; }

        public bool JoystickIsPreparedToBuild { get; set; }

        /// <summary>
        /// Flipped each time the cursor-mode action goes down. When submit is not sent to the
        /// EventSystem selection, it lets UISubmit raise UISubmitButtonDown regardless of InputMode
        /// or UI hover.
        /// </summary>
        public bool IsGamepadCursor { get; private set; }

        /// <summary>
        /// Set by other components. The submit and cancel queries and the cancel routing in
        /// UpdateUIInput depend on whether it is Standard or DeepUI.
        /// </summary>
        public EInputMode InputMode { get; set; }
        /// <summary>
        /// When true in Standard mode, UISubmit does not raise UISubmitButtonDown unless the
        /// gamepad cursor is on.
        /// </summary>
        public bool IsSimulatedCursorOverUIElement { get; private set; }

        /// <summary>
        /// The first Rewired player, assigned in Awake; every Rewired query in this class goes
        /// through it.
        /// </summary>
        private Player Player { get; set; }

        public Player GetPlayer => Player;
        
        /// <summary>
        /// Reports false when there is no current EventSystem instead of throwing.
        /// </summary>
        public bool IsPointerOverGameObject => EventSystem.current && EventSystem.current.IsPointerOverGameObject();


        public void SetUIMovementMode(bool shouldBeInUIMovementMode)
        {
            IsInUIMovementMode = shouldBeInUIMovementMode;
        }

        /// <summary>
        /// True once more than 1/m_InputActionsPerSecond seconds have passed since the last UI axis
        /// event. With the default of 5 and a last event at 10.0 s, the next may fire at any time
        /// after 10.2 s.
        /// </summary>
        private bool IsEnoughTimePassedFromLastInputAction => time > m_PrevActionTime + 1.0f / m_InputActionsPerSecond;

        /// <summary>
        /// Becomes true once either gamepad movement axis has been active for AxisHoldTreshold
        /// seconds, as measured in UpdateUIAxes.
        /// </summary>
        private bool GameplayAxisDirectionHeld => CurrentGameplayAxisHoldTime >= AxisHoldTreshold;
        
        private bool SecondaryAxisDirectionHeld => CurrentSecondaryAxisHoldTime >= AxisHoldTreshold;

        /// <summary>
        /// The longer active time of the two gamepad movement axes, or 0 when neither is active. It
        /// is refreshed only on throttled frames, so it can lag by up to one throttle interval.
        /// </summary>
        private float CurrentGameplayAxisHoldTime;
        private float CurrentSecondaryAxisHoldTime;
        
        /// <summary>
        /// Speed-up applies while the speed-up button is held or the gamepad stick has been pushed
        /// long enough. For example, a stick held for 1.3 s gives a hold time of 1.3, which is at
        /// least 1, so speed-up applies.
        /// </summary>
        public bool IsMovementSpeedUpActive => IsSpeedUpMoveButton || GameplayAxisDirectionHeld;

        public bool IsRotationSpeedUpActive => IsSpeedUpMoveButton || SecondaryAxisDirectionHeld;

        /// <summary>
        /// Scrolling has no hold-based speed-up; only the button enables it.
        /// </summary>
        public bool IsScrollSpeedUpActive => IsSpeedUpMoveButton;

        /// <summary>
        /// Set to true by ChangeInputBinding when the QuickLoad action is rebound.
        /// UpdateSaveLoadControls sets it back to false right after EventQuickLoad handlers run, so
        /// those handlers still see true.
        /// </summary>
        public bool IsQuickLoadKeyBeingChanged { get; set; }

        /// <summary>
        /// Must run before Start. It picks the player and fills the helper list that Start reads
        /// defaults into and then loads saved bindings over. A missing mouse sensitivity preference
        /// is first written as 1.0, so the value applied is always the stored one.
        /// </summary>
        void Awake()
        {
            // Index 0 requires at least one player in the Rewired configuration.
            Player = ReInput.players.Players[0];

            GatherCustomizableInputActions();

            if (!VMUserPrefsManager.HasKey(PCUserPrefsKeys.MouseSensitivityKey))
            {
                VMUserPrefsManager.SetValue(PCUserPrefsKeys.MouseSensitivityKey, 1.0f);
            }

            ChangeMouseSensitivity(VMUserPrefsManager.GetValue(PCUserPrefsKeys.MouseSensitivityKey));

            IsQuickLoadKeyBeingChanged = false;
        }

        /// <summary>
        /// Registers for controller changes, then resolves bindings. Defaults are read from the
        /// keyboard maps before saved preferences overwrite those maps, so the default key codes
        /// keep the configured keys. Swapping the two calls would make saved keys the defaults.
        /// </summary>
        [UsedImplicitly]
        private void Start()
        {
            // Stops Unity from generating mouse events from touches, so touch input does not also
            // drive the mouse-based queries.
            Input.simulateMouseWithTouches = false;
            // AdaptToNewController runs only when Rewired reports a change, so the joystick flags
            // and cursor state keep their initial values until the first controller change.
            ReInput.controllers.AddLastActiveControllerChangedDelegate(AdaptToNewController);

            SetDefaultBindingsForCustomizableInputActions();
            LoadActionBindingsFromUserPrefs();
        }

        /// <summary>
        /// Binds the player's first custom controller and feeds it from Unity's legacy input on
        /// each Rewired input source update. If the player has no custom controller, it logs an
        /// error and subscribes nothing.
        /// </summary>
        private void InitializePS5Input()
        {
            if (Player.controllers.customControllerCount > 0)
            {
                PS5Controller = Player.controllers.CustomControllers[0];
                ReInput.InputSourceUpdateEvent += UpdatePS5Input;
            }
            else
            {
                Debug.LogError("There is no custom controller connected to the player!");
            }
        }

        /// <summary>
        /// Custom controller fed by UpdatePS5Input; it is null unless InitializePS5Input found one.
        /// </summary>
        private Rewired.CustomController PS5Controller;

        /// <summary>
        /// Copies legacy joystick axes and buttons into the custom controller's named elements,
        /// whose names must match the custom controller definition in Rewired. The four D-pad
        /// buttons come from the sign of two axes, so at most one button of each pair is pressed,
        /// and a value of exactly 0 releases both.
        /// </summary>
        private void UpdatePS5Input()
        {
            PS5Controller.SetAxisValue("LeftStickX", Input.GetAxis("Joy1Axis1"));
            PS5Controller.SetAxisValue("LeftStickY", Input.GetAxis("Joy1Axis2"));
            PS5Controller.SetAxisValue("RightStickX", Input.GetAxis("Joy1Axis4"));
            PS5Controller.SetAxisValue("RightStickY", Input.GetAxis("Joy1Axis5"));
            PS5Controller.SetAxisValue("L2", Input.GetAxis("Joy1Axis9"));
            PS5Controller.SetAxisValue("R2", Input.GetAxis("Joy1Axis10"));

            PS5Controller.SetButtonValue("Cross", Input.GetKey(KeyCode.Joystick1Button0));
            PS5Controller.SetButtonValue("Circle", Input.GetKey(KeyCode.Joystick1Button1));
            PS5Controller.SetButtonValue("Square", Input.GetKey(KeyCode.Joystick1Button2));
            PS5Controller.SetButtonValue("Triangle", Input.GetKey(KeyCode.Joystick1Button3));
            PS5Controller.SetButtonValue("L1", Input.GetKey(KeyCode.Joystick1Button4));
            PS5Controller.SetButtonValue("R1", Input.GetKey(KeyCode.Joystick1Button5));
            PS5Controller.SetButtonValue("L3", Input.GetKey(KeyCode.Joystick1Button8));
            PS5Controller.SetButtonValue("R3", Input.GetKey(KeyCode.Joystick1Button9));
            PS5Controller.SetButtonValue("Center1", Input.GetKey(KeyCode.Joystick1Button6));
            PS5Controller.SetButtonValue("Center2", Input.GetKey(KeyCode.Joystick1Button7));
            PS5Controller.SetButtonValue("D-Pad Up", Input.GetAxis("Joy1Axis7") > 0);
            PS5Controller.SetButtonValue("D-Pad Down", Input.GetAxis("Joy1Axis7") < 0);
            PS5Controller.SetButtonValue("D-Pad Right", Input.GetAxis("Joy1Axis6") > 0);
            PS5Controller.SetButtonValue("D-Pad Left", Input.GetAxis("Joy1Axis6") < 0);
        }



        /// <summary>
        /// Drops the subscribers of the events assigned below. Events not listed here keep their
        /// subscribers across this call, such as the event-choice, seed, selectable, scroll-wheel,
        /// key-shortcut, main-menu submit and second pair of next and previous building events.
        /// </summary>
        public void ResetEvents()
        {
            FastForwardTimeButtonDown = null;
            SlowDownTimeButtonDown = null;
            CycleThroughTimeSpeedButtonDown = null;
            ToggleBuildingPanel = null;
            ToggleBuildingsToolbarButtonDown = null;
            ToggleCitizensPanel = null;
            TogglePauseUnpauseTime = null;
            FocusTimePanel = null;
            SelectNextBuilding = null;
            SelectPreviousBuilding = null;
            MassGathering = null;
            UISubmitButtonDown = null;
            UICancelButtonDown = null;
            DebugCosnoleButtonDown = null;
            UIToggleVisiblilityButtonDown = null;
            NonZeroUIHorizontal = null;
            NonZeroUIVertical = null;
            EventUIDeepCancel = null;
            EventToolbarSelectionToggle = null;
            EventToolbarSelectionHidden = null;
            EventQuickSave = null;
            EventQuickLoad = null;
            EventToggleGamepadDebugInfo = null;
            EventActiveControllerChangedToJoystick = null;
            EventToggleCLIConsole = null;
            EventPauseMenu = null;
            EventEnterTooltipRegion = null;
            EventUICancelLongPress = null;
            EventTimeSpeed1ButtonDown = null;
            EventTimeSpeed2ButtonDown = null;
            EventTimeSpeed3ButtonDown = null;
            EventToggleLawTreeButtonDown = null;
            EventToggleTechTreeButtonDown = null;
            EventToggleFiltersButtonDown = null;
            EventOpenQuestsButtonDown = null;
            EventToggleDistrictsButtonDown = null;
            EventToggleClanRelationsButtonDown = null;
            EventToggleClanSummaryButtonDown = null;
            EventToggleChangeLeaderButtonDown = null;
            EventGoToLastEventButtonDown = null;
            EventAnyButtonPressed = null;
            EventLoadingScreenESCHandling = null;
            EventEnterTooltipRegionAlternative = null;
            CancelFlagButtonDown = null;
            ToggleClusterDivideModeButtonDown = null;
            ActivateClusterToTransferButtonDown = null;
            CloseAllTooltipsDoublePressDown = null;
            ToggleTooltipsLongPress = null;
            RotateBuildingButtonDown = null;
            EventToggleGamepadCursorButtonDown = null;
            EventToggleFPSCounter = null;
            EventCloseQuestsButtonDown = null;
            NextObjectOnCarouselButtonDown = null;
            PreviousObjectOnCarouselButtonDown = null;
            ConfirmCarouselChoiceButtonDown = null;
            DebugInstantBuildButtonDown = null;
        }

        /// <summary>
        /// Returns at the first blocker whose IsBlockingInput is true, and returns false when none
        /// is registered. Each call asks the blockers again, and the rotation properties call it on
        /// every read.
        /// </summary>
        public bool IsAnyExternalBlockerActive()
        {
            foreach (var blocker in ExternalInputBlockers)
            {
                if (blocker.IsBlockingInput())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a blocker only once, so registering the same object twice still leaves one entry
        /// and a single unregister removes it.
        /// </summary>
        public void RegisterNewExternalInputBlocker(IExternalInputBlocker newBlocker)
        {
            if (!ExternalInputBlockers.Contains(newBlocker))
            {
                ExternalInputBlockers.Add(newBlocker);
            }
        }

        /// <summary>
        /// Removing a blocker that was never registered does nothing.
        /// </summary>
        public void UnregisterNewExternalInputBlocker(IExternalInputBlocker newBlocker)
        {
            ExternalInputBlockers.Remove(newBlocker);
        }

        public void SetIsSimulatedCursorOverUIElement(bool newState)
        {
            IsSimulatedCursorOverUIElement = newState;
        }
        

        /// <summary>
        /// Reacts to Rewired's last-active-controller change. A null controller, or any type other
        /// than joystick, mouse or keyboard, leaves every flag and the cursor as they were.
        /// </summary>
        private void AdaptToNewController(Controller controller)
        {
            if (controller == null) return;
            if (controller.type == ControllerType.Joystick)
            {
                IsTrailerJoystick = true;
                AdaptToJoystick();
            }
            else if (controller.type == ControllerType.Mouse ||
                     controller.type == ControllerType.Keyboard)
            {
                IsTrailerJoystick = false;
                AdaptToMouseAndKeyboard();
            }
        }

        /// <summary>
        /// Locks and hides the OS cursor for gamepad play before notifying listeners, so handlers
        /// already see the locked cursor.
        /// </summary>
        private void AdaptToJoystick()
        {
            IsJoystick = true;

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            EventActiveControllerChangedToJoystick?.Invoke(true);
        }

        /// <summary>
        /// Restores a visible cursor, confined to the window when the lock-cursor preference is
        /// true and free otherwise. A missing preference is first stored as false, so it exists
        /// after the first switch to mouse or keyboard.
        /// </summary>
        private void AdaptToMouseAndKeyboard()
        {
            IsJoystick = false;
            
            if (!VMUserPrefsManager.HasKey(PCUserPrefsKeys.VideoLockCursor))
            {
                VMUserPrefsManager.SetValue(PCUserPrefsKeys.VideoLockCursor, false);
            }


            Cursor.lockState = VMUserPrefsManager.GetValue(PCUserPrefsKeys.VideoLockCursor) ? CursorLockMode.Confined : CursorLockMode.None;
            Cursor.visible = true;
            
            EventActiveControllerChangedToJoystick?.Invoke(false);
        }
        
        /// <summary>
        /// Chooses the gamepad or keyboard axis names for movement and suppresses
        /// EventAnyButtonPressed for gamepads; set together with IsJoystick.
        /// </summary>
        private bool IsTrailerJoystick;

        /// <summary>
        /// Per-frame poll. Time is captured first because UpdateUIAxes reads it. While any blocker
        /// is active every polling step is skipped, so no button events fire and the throttled axis
        /// state, including the hold times, stays frozen.
        /// </summary>
        [UsedImplicitly]
        void Update()
        {
            time = Time.unscaledTime;
            if (!IsAnyExternalBlockerActive())
            {
                UpdateTimeControls();
                UpdateUIInput();
                UpdateUIAxes();
                UpdateSaveLoadControls();
                UpdateScrollWheel();

            }

            // Cleared even when blocked, so MouseAxis reads fresh values in the next frame.
            mouseAxis = Vector2.zero;
        }

        /// <summary>
        /// Raises one scroll event per change of wheel value rather than per frame. Tracing
        /// readings of 0.1, 0.1, 0 and 0.1 gives Up, nothing, nothing and Up, with the 0 resetting
        /// PreviousScrollWheel. A change from 0.1 to 0.2 raises Up again, and a change from 0.1 to
        /// -0.1 raises Down.
        /// </summary>
        private void UpdateScrollWheel()
        {
            var currentScrollWheel = MouseScrollWheel;
            
            if (currentScrollWheel != PreviousScrollWheel && currentScrollWheel != 0)
            {
                if (currentScrollWheel > 0f)
                    EventScrollWheelUp?.Invoke();
                else
                    EventScrollWheelDown?.Invoke();
                    
                PreviousScrollWheel = currentScrollWheel;
                return;
            }

            // A zero reading forgets the previous value, so the next movement in the same
            // direction raises an event again.
            if (currentScrollWheel == 0.0f)
            {
                PreviousScrollWheel = currentScrollWheel;    
            }
        }

        private void UpdateDebugUI()
        {
            if (Player.GetAnyButtonDown())
            {
                if (Player.GetButtonDown(ToggleFPSCounterName))
                {
                    ShowGamepadDebugInfo = !ShowGamepadDebugInfo;
                    EventToggleGamepadDebugInfo?.Invoke(ShowGamepadDebugInfo);
                }

                if (Player.GetButtonDown(ToggleFPSCounterName))
                {
                    EventToggleFPSCounter?.Invoke();
                }
            }
        }

        /// <summary>
        /// Quick save and quick load are checked independently, so both fire if both go down in the
        /// same frame.
        /// </summary>
        private void UpdateSaveLoadControls()
        {
            if (Player.GetAnyButtonDown())
            {
                if (Player.GetButtonDown(QuickSave))
                {
                    EventQuickSave?.Invoke();
                }

                if (Player.GetButtonDown(QuickLoad))
                {
                    EventQuickLoad?.Invoke();
                    // Cleared after the handlers have run, so they still see the value set by
                    // ChangeInputBinding.
                    IsQuickLoadKeyBeingChanged = false;
                }
            }
        }

        /// <summary>
        /// Runs only on throttled frames. Horizontal and vertical are checked separately and both
        /// may fire in the same frame; either one restarts the interval. GetAxis is used rather
        /// than GetAxisRaw, so any axis smoothing set up in Rewired applies to these events.
        /// </summary>
        private void UpdateUIAxes()
        {
            if (IsEnoughTimePassedFromLastInputAction)
            {
                var horizontalUIAxis = Player.GetAxis(UIHorizontal);
                if (horizontalUIAxis.IsNotAlmostZero())
                {
                    NonZeroUIHorizontal?.Invoke(horizontalUIAxis);
                    m_PrevActionTime = time;
                }

                var verticalUIAxis = Player.GetAxis(UIVertical);
                if (verticalUIAxis.IsNotAlmostZero())
                {
                    NonZeroUIVertical?.Invoke(verticalUIAxis);
                    m_PrevActionTime = time;
                }

                // Hold time is the longer active time of the two gamepad axes, so adding vertical
                // after 0.6 s of horizontal keeps counting from the horizontal start. When both
                // times are 0 or less, the hold resets.
                if (Player.GetAxisTimeActive(GamepadHorizontalAxisName) <= 0.0d && Player.GetAxisTimeActive(GamepadVerticalAxisName) <= 0.0d)
                {
                    CurrentGameplayAxisHoldTime = 0.0f;
                }
                else
                {
                    CurrentGameplayAxisHoldTime = (float)Math.Max(Player.GetAxisTimeActive(GamepadHorizontalAxisName), Player.GetAxisTimeActive(GamepadVerticalAxisName));
                }

                // The same rule applied to the secondary axes feeds SecondaryAxisDirectionHeld and
                // IsRotationSpeedUpActive.
                if (Player.GetAxisTimeActive(SecondaryHorizontalName) <= 0.0d && Player.GetAxisTimeActive(SecondaryVerticalName) <= 0.0d)
                {
                    CurrentSecondaryAxisHoldTime = 0.0f;
                }
                else
                {
                    CurrentSecondaryAxisHoldTime = (float)Math.Max(Player.GetAxisTimeActive(SecondaryHorizontalName), Player.GetAxisTimeActive(SecondaryVerticalName));
                }
            }
        }

        /// <summary>
        /// Raises an event for each action that went down this frame, then handles releases, long
        /// presses, double presses and click timing outside the guarded block. Handlers run in the
        /// order of the checks below, all within one call.
        /// </summary>
        private void UpdateUIInput()
        {
            // Uses Unity's legacy Input, so any key or mouse button counts even if no Rewired
            // action is bound to it. It is skipped while the last active controller is a joystick.
            if (Input.anyKeyDown && !IsTrailerJoystick)
            {
                EventAnyButtonPressed?.Invoke();
            }
            
            
            // The GetAnyButtonDown guard lets a frame with no new press skip all the per-action
            // press checks.
            if (Player.GetAnyButtonDown())
            {
                if (Player.GetButtonDown(ToggleBuildingsPanel))
                {
                    ToggleBuildingPanel?.Invoke();
                }

                if (Player.GetButtonDown(ToggleCitizensPanelActionName))
                {
                    ToggleCitizensPanel?.Invoke();
                }

                if (Player.GetButtonDown(FocusTimePanelActionName))
                {
                    FocusTimePanel?.Invoke();
                }

                // Submit and cancel are exclusive: when both go down in the same frame, only
                // submit is handled.
                if (Player.GetButtonDown(UISubmit))
                {
                    // With an EventSystem present and no pause-menu secondary context, submit goes
                    // straight to OnSubmit of the selected object's Selectable, and
                    // UISubmitButtonDown is not raised. Nothing happens when nothing is selected
                    // or the selection has no Selectable that handles submit.
                    if (EventSystem.current && !IsSecondaryContextActive(EInputContext.SecondaryMainPauseMenus))
                    {
                        var element = EventSystem.current.currentSelectedGameObject;
                        if (element)
                        {
                            var selectable = element.GetComponent<Selectable>();
                            if (selectable && selectable is ISubmitHandler componentSubmitHandler)
                            {
                                componentSubmitHandler.OnSubmit(new BaseEventData(EventSystem.current));
                            }
                        }
                    }
                    else if (InputMode == EInputMode.Standard && !IsSimulatedCursorOverUIElement || IsGamepadCursor)
                    {
                        // && binds tighter than ||, so the event fires in Standard mode while the
                        // simulated cursor is off UI, or whenever the gamepad cursor is on,
                        // whatever the mode.
                        UISubmitButtonDown?.Invoke();
                    }
                }
                else if (Player.GetButtonDown(UICancel) || Player.GetButtonDown(KeyboardUICancelActionName))
                {
                    // DeepUI routes cancel to EventUIDeepCancel instead of UICancelButtonDown, so
                    // the two are never raised for the same press.
                    if (InputMode == EInputMode.DeepUI)
                    {
                        EventUIDeepCancel?.Invoke();
                    }
                    else
                    {
                        UICancelButtonDown?.Invoke();
                    }
                }

                if (Player.GetButtonDown(EnterTooltipRegionName))
                {
                    EventEnterTooltipRegion?.Invoke();
                }

                if (Player.GetButtonDown(EnterTooltipRegionAlternativeName))
                {
                    EventEnterTooltipRegionAlternative?.Invoke();
                }

                // Next takes priority: if both building actions go down together, only
                // SelectNextBuilding fires.
                if (Player.GetButtonDown(NextBuildingActionName))
                {
                    SelectNextBuilding?.Invoke();
                }
                else if (Player.GetButtonDown(PreviousBuildingActionName))
                {
                    SelectPreviousBuilding?.Invoke();
                }

                if (Player.GetButtonDown(TogglePauseUnpauseTimeActionName))
                {
                    TogglePauseUnpauseTime?.Invoke();
                }

                if (Player.GetButtonDown(MassGatheringActionName))
                {
                    MassGathering?.Invoke();
                }

                if (Player.GetButtonDown(ShowHideDebugConsole))
                {
                    DebugCosnoleButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(UIToggleVisiblility))
                {
                    UIToggleVisiblilityButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToolbarSelectionName))
                {
                    EventToolbarSelectionToggle?.Invoke();
                }

                if (Player.GetButtonDown(ToggleBuildingsToolbar))
                {
                    ToggleBuildingsToolbarButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(CancelFlagActionName))
                {
                    CancelFlagButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleClusterDivideMode))
                {
                    ToggleClusterDivideModeButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ActivateClusterToTransfer))
                {
                    ActivateClusterToTransferButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(RotateBuilding))
                {
                    RotateBuildingButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleCursorModeActionName))
                {
                    // The event is raised before IsGamepadCursor flips, so handlers read the old
                    // mode.
                    EventToggleGamepadCursorButtonDown?.Invoke();
                    IsGamepadCursor = !IsGamepadCursor;
                }

                if (Player.GetButtonDown(KeyboardUICancelActionName))
                {
                    // The keyboard cancel raises the long-press event on an ordinary press,
                    // matching IsCancelLongDown. The gamepad cancel raises it only after a long
                    // press, below.
                    EventUICancelLongPress?.Invoke();
                }

                if (Player.GetButtonDown(PauseMenu))
                {
                    EventPauseMenu?.Invoke();
                }

                if (Player.GetButtonDown(TimeSpeed1))
                {
                    EventTimeSpeed1ButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(TimeSpeed2))
                {
                    EventTimeSpeed2ButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(TimeSpeed3))
                {
                    EventTimeSpeed3ButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleLawTree))
                {
                    EventToggleLawTreeButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleTechTree))
                {
                    EventToggleTechTreeButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleFilters))
                {
                    EventToggleFiltersButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(OpenQuests))
                {
                    EventOpenQuestsButtonDown?.Invoke();
                }
                
                if (Player.GetButtonDown(CloseQuests))
                {
                    EventCloseQuestsButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleDistricts))
                {
                    EventToggleDistrictsButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleClanSummary))
                {
                    EventToggleClanSummaryButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ToggleClanRelations))
                {
                    EventToggleClanRelationsButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(GoToLastEvent))
                {
                    EventGoToLastEventButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(NextObjectOnCarousel))
                {
                    NextObjectOnCarouselButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(PreviousObjectOnCarousel))
                {
                    PreviousObjectOnCarouselButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ConfirmCarouselChoice))
                {
                    ConfirmCarouselChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(LoadingScreenESCHandling))
                {
                    EventLoadingScreenESCHandling?.Invoke();
                }

                // These use the separate PreviousBuilding and NextBuilding names and, unlike the
                // earlier pair, are not exclusive.
                if (Player.GetButtonDown(PreviousBuilding))
                {
                    EventPreviousBuildingButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(NextBuilding))
                {
                    EventNextBuildingButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(FirstEventChoice))
                {
                    EventFirstEventChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(SecondEventChoice))
                {
                    EventSecondEventChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ThirdEventChoice))
                {
                    EventThirdEventChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(FourthEventChoice))
                {
                    EventFourthEventChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(FifthEventChoice))
                {
                    EventFifthEventChoiceButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ConfirmEventChoice))
                {
                    EventConfirmEventChoiceButtonDown?.Invoke();
                }

                
                if (Player.GetButtonDown(HigherSelectable))
                {
                    EventHigherSelectableButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(LowerSelectable))
                {
                    EventLowerSelectableButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(IncreaseSeed))
                {
                    EventIncreaseSeedButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(DecreaseSeed))
                {
                    EventDecreaseSeedButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(MainMenuSubmit))
                {
                    EventMainMenuSubmitButtonDown?.Invoke();
                }

                if (Player.GetButtonDown(ShowKeyShortcuts))
                {
                    EventShowKeyShortcutsButtonDown?.Invoke();
                }
            }


            // Release, long-press and double-press checks sit outside the any-button-down guard
            // because they can happen on frames without a new press.
            if (Player.GetButtonUp(ShowKeyShortcuts))
            {
                EventShowKeyShortcutsButtonUp?.Invoke();
            }

            if (Player.GetButtonUp(ToolbarSelectionName))
            {
                EventToolbarSelectionHidden?.Invoke();
            }

            if (Player.GetButtonLongPressDown(UICancel))
            {
                EventUICancelLongPress?.Invoke();
            }

            if (Player.GetButtonLongPressDown(ToggleTooltips))
            {
                ToggleTooltipsLongPress?.Invoke();
            }

            if (Player.GetButtonDoublePressDown(CloseAllTooltips))
            {
                CloseAllTooltipsDoublePressDown?.Invoke();
            }

            // For mouse rotate-building, the press time is stored on down, and on release the
            // rotate event fires only for a quick click with a still mouse. For example, a press
            // at 12.00 s and a release at 12.30 s with a MouseAxis magnitude of 0.05 gives 0.30,
            // which is at most 0.35, so it fires; a release at 12.50 s does not.
            if (Player.GetButtonDown(MouseRotateBuilding))
            {
                RotateBuildingButtonPressTime = Time.unscaledTime;
            }
            if (Player.GetButtonUp(MouseRotateBuilding))
            {
                if (MouseAxis.magnitude < 0.1)
                {
                    if ((Time.unscaledTime - RotateBuildingButtonPressTime) <= 0.35)
                    {
                        RotateBuildingButtonDown?.Invoke();
                    }

                    // Reset only when the mouse was still. After a drag the stored press time
                    // remains until the next press overwrites it.
                    RotateBuildingButtonPressTime = 0.0f;
                }
            }
        }

        /// <summary>
        /// At most one time-speed event per frame: fast forward wins over slow down, which wins
        /// over cycling.
        /// </summary>
        private void UpdateTimeControls()
        {
            if (Player.GetAnyButtonDown())
            {
                if (Player.GetButtonDown(FastForwardTime))
                {
                    FastForwardTimeButtonDown?.Invoke();
                }
                else if (Player.GetButtonDown(SlowDownTime))
                {
                    SlowDownTimeButtonDown?.Invoke();
                }
                else if (Player.GetButtonDown(CycleThroughTimeSpeed))
                {
                    CycleThroughTimeSpeedButtonDown?.Invoke();
                }
            }
        }


        /// <summary>
        /// Pushes a primary context owned by source and makes it current. Default is refused
        /// because it is never switched here, and a source that already owns an entry is refused so
        /// each source is disabled with one call. The previous context's maps are turned off but
        /// its entry stays, and it returns when this entry is removed.
        /// </summary>
        public void EnableInputContext(EInputContext context, GameObject source)
        {
            if (context == EInputContext.Default)
            {
                Debug.LogWarning($"You're trying to enable Default input context, which is always enabled. Did you mean to enable a different Input Context?");
                return;
            }
            else if (ContextStack.Find(c => c.Value == source).Value != null)
            {
                // Reached only when Find matched, because a missing source yields a default pair
                // whose Value is null.
                Debug.LogWarning($"Trying to enable context for {source.name} which is already in context stack.");
                return;
            }

            // The current category is turned off before the new one is turned on. If the new
            // context equals the current one, the second call turns it straight back on.
            Player.controllers.maps.SetMapsEnabled(false, ContextMap[CurrentContext]);
            Player.controllers.maps.SetMapsEnabled(true, ContextMap[context]);
            CurrentContext = context;
            ContextStack.Add(new KeyValuePair<EInputContext, GameObject>(context, source));
        }

        /// <summary>
        /// Turns a secondary context's maps on alongside the primary one without touching the
        /// stack. Each call adds an entry, even for a context that is already active, so two
        /// enables need two disables before its maps go off. Default is ignored.
        /// </summary>
        public void EnableSecondaryInputContext(EInputContext context)
        {
            if (context == EInputContext.Default)
            {
                return;
            }

            if (!ActiveSecondaryInputContexts.Contains(context)) 
                Player.controllers.maps.SetMapsEnabled(true, ContextMap[context]);
            ActiveSecondaryInputContexts.Add(context);
        }

        /// <summary>
        /// Removes source's entry. If its context is the current one, that context's maps go off
        /// and the newest remaining entry becomes current, or Standard when the stack is empty.
        /// Removing a non-current entry changes no maps, because those maps were already off.
        /// </summary>
        public void DisableInputContext(GameObject source)
        {
            var item = ContextStack.Find(c => c.Value == source);
            // A default pair from Find means source owns no entry.
            if (item.Value == null)
            {
                Debug.LogWarning($"Trying to disable input context with {source.name} as source, but ContextStack doesn't contain it.");
                return;
            }

            var context = item.Key;
            if (context == EInputContext.Default)
            {
                Debug.LogError($"Somehow Default Context ended up in Context Stack with {source.name} as its source! This should never happen!");
                return;
            }

            ContextStack.Remove(item);
            // This compares context values, not entries. If another source still holds the same
            // context, its maps are turned off and then back on when that entry becomes current
            // again.
            if (CurrentContext == context)
            {
                Player.controllers.maps.SetMapsEnabled(false, ContextMap[context]);
                if (!ContextStack.IsNullOrEmpty())
                {
                    CurrentContext = ContextStack.Last().Key;
                    Player.controllers.maps.SetMapsEnabled(true, ContextMap[CurrentContext]);
                }
                else
                {
                    CurrentContext = EInputContext.Standard;
                    // Standard, not Default, is the fallback primary context.
                    Player.controllers.maps.SetMapsEnabled(true, ContextMap[EInputContext.Standard]);
                }
            }
        }

        /// <summary>
        /// Removes one entry for the context and turns its maps off only when no entry remains.
        /// Disabling a context that was never enabled still turns its maps off.
        /// </summary>
        public void DisableSecondaryInputContext(EInputContext context)
        {
            if (context == EInputContext.Default)
            {
                return;
            }

            ActiveSecondaryInputContexts.Remove(context);
            
            if (!ActiveSecondaryInputContexts.Contains(context))
                Player.controllers.maps.SetMapsEnabled(false, ContextMap[context]);
        }

        /// <summary>
        /// Full reset to the Default and Standard categories. It is skipped when the stack is
        /// non-empty, its first entry's GameObject is not null, and some entry's GameObject is
        /// still active in the hierarchy. Otherwise the stack is cleared and every context's
        /// category is switched, Default and Standard on and all others off, including the
        /// secondary ones.
        /// </summary>
        public void ResetInputContext()
        {
            if (ContextStack.Any() && ContextStack[0].Value != null)
            {
                if(ContextStack[0].Value.activeInHierarchy || ContextStack.Exists(kvp => kvp.Value.activeInHierarchy))
                    return;
            }
            
            ContextStack.Clear();
            CurrentContext = EInputContext.Standard;
            foreach (EInputContext context in Enum.GetValues(typeof(EInputContext)))
            {
                Player.controllers.maps.SetMapsEnabled(context is EInputContext.Default or EInputContext.Standard, ContextMap[context]);
            }
        }

        /// <summary>
        /// Builds the rebinding table. Each helper takes an action name, a primary and a secondary
        /// dictionary, their preference keys, a localization key and a UI category. In each
        /// dictionary the key is a position in the list from GetKeyboardMaps and the value a
        /// position in that map's ButtonMaps, so one action is rebound in several keyboard maps at
        /// once.
        /// </summary>
        private void GatherCustomizableInputActions()
        {
            // Trace for this helper: the first enumerated primary key is 1, so the defaults come
            // from keyboard map 1, with ButtonMaps[21] giving the primary default and
            // ButtonMaps[32], the secondary dictionary's entry for key 1, giving the secondary
            // default.
            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Pause Time", new Dictionary<int, int>() { { 1, 21 }, { 7, 21 }, { 5, 0 } }, PCUserPrefsKeys.InputActionPauseTimeKey,
                new Dictionary<int, int>() { { 1, 32 }, { 5, 31 }, { 7, 31 } }, PCUserPrefsKeys.InputActionPauseTimeSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Pause, InputUICategory.Time));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("TimeSpeed1", new Dictionary<int, int>() { { 1, 39 }, { 7, 38 } }, PCUserPrefsKeys.InputActionTimeSpeed1Key,
                new Dictionary<int, int>() { { 1, 40 }, { 7, 39 } }, PCUserPrefsKeys.InputActionTimeSpeed1SecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Play, InputUICategory.Time));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("TimeSpeed2", new Dictionary<int, int>() { { 1, 41 }, { 7, 40 } }, PCUserPrefsKeys.InputActionTimeSpeed2Key,
                new Dictionary<int, int>() { { 1, 42 }, { 7, 41 } }, PCUserPrefsKeys.InputActionTimeSpeed2SecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Forward, InputUICategory.Time));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("TimeSpeed3", new Dictionary<int, int>() { { 1, 43 }, { 7, 42 } }, PCUserPrefsKeys.InputActionTimeSpeed3Key,
                new Dictionary<int, int>() { { 1, 44 }, { 7, 43 } }, PCUserPrefsKeys.InputActionTimeSpeed3SecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_FastForward, InputUICategory.Time));


            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Speed Up Time", new Dictionary<int, int>() { { 1, 25 }, { 7, 25 }, { 5, 26 } }, PCUserPrefsKeys.InputActionSpeedUpTimeKey,
                new Dictionary<int, int>() { { 1, 22 }, { 5, 23 }, { 7, 22 } }, PCUserPrefsKeys.InputActionSpeedUpTimeSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_SpeedUpTime, InputUICategory.Time));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Slow Down Time", new Dictionary<int, int>() { { 1, 24 }, { 7, 24 }, { 5, 25 } }, PCUserPrefsKeys.InputActionSlowDownTimeKey,
                new Dictionary<int, int>() { { 1, 23 }, { 5, 24 }, { 7, 23 } }, PCUserPrefsKeys.InputActionSlowDownTimeSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_SlowDownTime, InputUICategory.Time));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Place Flag", new Dictionary<int, int>() { { 1, 1 }, { 7, 1 }, { 5, 0 } }, PCUserPrefsKeys.InputActionPlaceFlagKey,
                new Dictionary<int, int>() { { 1, 33 }, { 5, 25 }, { 7, 32 } }, PCUserPrefsKeys.InputActionPlaceFlagSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Scavenge, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleLawTree", new Dictionary<int, int>() { { 1, 45 }, { 4, 17 }, { 5, 32 }, { 7, 44 } }, PCUserPrefsKeys.InputActionToggleLawTreeKey,
                new Dictionary<int, int>() { { 1, 46 }, { 4, 18 }, { 5, 33 }, { 7, 45 } }, PCUserPrefsKeys.InputActionToggleLawTreeSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_OpenLawTree, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleTechTree", new Dictionary<int, int>() { { 1, 47 }, { 4, 19 }, { 5, 34 }, { 7, 46 } }, PCUserPrefsKeys.InputActionToggleTechTreeKey,
                new Dictionary<int, int>() { { 1, 48 }, { 4, 20 }, { 5, 35 }, { 7, 47 } }, PCUserPrefsKeys.InputActionToggleTechTreeSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_OpenTechTree, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleDistricts", new Dictionary<int, int>() { { 1, 49 }, { 4, 21 }, { 5, 36 }, { 7, 48 } }, PCUserPrefsKeys.InputActionToggleDistrictsKey,
                new Dictionary<int, int>() { { 1, 50 }, { 4, 22 }, { 5, 37 }, { 7, 49 } }, PCUserPrefsKeys.InputActionToggleDistrictsSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Districts, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleBuildingsToolbar", new Dictionary<int, int>() { { 1, 51 }, { 5, 38 }, { 7, 50 } }, PCUserPrefsKeys.InputActionToggleBuildingsToolbarKey,
                new Dictionary<int, int>() { { 1, 52 }, { 5, 39 }, { 7, 51 } }, PCUserPrefsKeys.InputActionToggleBuildingsToolbarSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Building, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleQuests", new Dictionary<int, int>() { { 1, 53 }, { 5, 40 }, { 7, 52 }, { 2, 8 }, { 3, 8 } }, PCUserPrefsKeys.InputActionToggleQuestsKey,
                new Dictionary<int, int>() { { 1, 54 }, { 5, 41 }, { 7, 53 }, { 2, 9 }, { 3, 9 } }, PCUserPrefsKeys.InputActionToggleQuestsSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InpuAction_Quests, InputUICategory.Menu));
            
            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleFilters", new Dictionary<int, int>() { { 1, 55 }, { 5, 42 }, { 7, 54 } }, PCUserPrefsKeys.InputActionToggleFiltersKey,
                new Dictionary<int, int>() { { 1, 56 }, { 5, 43 }, { 7, 55 } }, PCUserPrefsKeys.InputActionToggleFiltersSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_Filters, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleClanSummary", new Dictionary<int, int>() { { 1, 57 }, { 4, 23 }, { 5, 44 }, { 7, 56 }, { 9, 0 } }, PCUserPrefsKeys.InputActionToggleClanSummaryKey,
                new Dictionary<int, int>() { { 1, 58 }, { 4, 24 }, { 5, 45 }, { 7, 57 }, { 9, 1 } }, PCUserPrefsKeys.InputActionToggleClanSummarySecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_ClanSummary, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("ToggleClanRelations", new Dictionary<int, int>() { { 1, 59 }, { 4, 25 }, { 5, 46 }, { 7, 58 }, { 9, 2 } }, PCUserPrefsKeys.InputActionToggleClanRelationsKey,
                new Dictionary<int, int>() { { 1, 60 }, { 4, 26 }, { 5, 47 }, { 7, 59 }, { 9, 3 } }, PCUserPrefsKeys.InputActionToggleClanRelationsSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_ClanRelations, InputUICategory.Menu));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("GoToLastEvent", new Dictionary<int, int>() { { 1, 63 }, { 5, 63 }, { 7, 62 } }, PCUserPrefsKeys.InputActionGoToLastEventKey,
                new Dictionary<int, int>() { { 1, 64 }, { 5, 64 }, { 7, 63 } }, PCUserPrefsKeys.InputActionGoToLastEventSecondaryKey, LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_FocusOnLastLogEvent, InputUICategory.Menu));


            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Zoom in", new Dictionary<int, int>() { { 1, 13 }, { 4, 10 }, { 7, 13 }, { 5, 13 }, { 15, 12 } }, PCUserPrefsKeys.InputActionZoomInKey,
                new Dictionary<int, int>() { { 1, 36 }, { 4, 15 }, { 5, 29 }, { 7, 35 }, { 15, 13 } }, PCUserPrefsKeys.InputActionZoomInSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_ZoomIn, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Zoom out", new Dictionary<int, int>() { { 1, 14 }, { 4, 11 }, { 7, 14 }, { 5, 14 }, { 15, 14 } }, PCUserPrefsKeys.InputActionZoomOutKey,
                new Dictionary<int, int>() { { 1, 37 }, { 4, 16 }, { 5, 30 }, { 7, 36 }, { 15, 15 } }, PCUserPrefsKeys.InputActionZoomOutSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_ZoomOut, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Rotate Camera Left", new Dictionary<int, int>() { { 1, 11 }, { 7, 11 }, { 5, 11 }, { 15, 8 } }, PCUserPrefsKeys.InputActionRotateCameraLeftKey,
                new Dictionary<int, int>() { { 1, 34 }, { 5, 27 }, { 7, 33 }, { 15, 9 } }, PCUserPrefsKeys.InputActionRotateCameraLeftSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_RotateLeft, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Rotate Camera Right", new Dictionary<int, int>() { { 1, 12 }, { 7, 12 }, { 5, 12 }, { 15, 10 } }, PCUserPrefsKeys.InputActionRotateCameraRightKey,
                new Dictionary<int, int>() { { 1, 35 }, { 5, 28 }, { 7, 34 }, { 15, 11 } }, PCUserPrefsKeys.InputActionRotateCameraRightSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_RotateRight, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Move Camera Left", new Dictionary<int, int>() { { 1, 3 }, { 4, 2 }, { 7, 3 }, { 5, 3 }, { 15, 0 } }, PCUserPrefsKeys.InputActionMoveCameraLeftKey,
                new Dictionary<int, int>() { { 1, 4 }, { 4, 3 }, { 5, 4 }, { 7, 4 }, { 15, 1 } }, PCUserPrefsKeys.InputActionMoveCameraLeftSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_MoveCameraLeft, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Move Camera Right", new Dictionary<int, int>() { { 1, 5 }, { 4, 4 }, { 7, 5 }, { 5, 5 }, { 15, 2 } }, PCUserPrefsKeys.InputActionMoveCameraRightKey,
                new Dictionary<int, int>() { { 1, 6 }, { 4, 5 }, { 5, 6 }, { 7, 6 }, { 15, 3 } }, PCUserPrefsKeys.InputActionMoveCameraRightSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_MoveCameraRight, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Move Camera Forward", new Dictionary<int, int>() { { 1, 7 }, { 4, 6 }, { 7, 7 }, { 5, 7 }, { 15, 6 } }, PCUserPrefsKeys.InputActionMoveCameraForwardKey,
                new Dictionary<int, int>() { { 1, 8 }, { 4, 7 }, { 5, 8 }, { 7, 8 }, { 15, 7 } }, PCUserPrefsKeys.InputActionMoveCameraForwardSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_MoveCameraForward, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("Move Camera Backward", new Dictionary<int, int>() { { 1, 9 }, { 4, 8 }, { 7, 9 }, { 5, 9 }, { 15, 4 } }, PCUserPrefsKeys.InputActionMoveCameraBackwardKey,
                new Dictionary<int, int>() { { 1, 10 }, { 4, 9 }, { 5, 10 }, { 7, 10 }, { 15, 5 } }, PCUserPrefsKeys.InputActionMoveCameraBackwardSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_MoveCameraBackward, InputUICategory.Camera));

            // These two use the RotateCameraUp and RotateCameraDown properties as action names, so
            // changing those names in the inspector also changes the name ChangeInputBinding must
            // be given.
            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper(RotateCameraUp, new Dictionary<int, int>() { { 1, 16 }, { 7, 16 }, { 5, 16 }, { 15, 17 } }, PCUserPrefsKeys.InputActionRotateCameraUpKey,
                new Dictionary<int, int>() { { 1, 67 }, { 5, 54 }, { 7, 68 }, { 15, 18 } }, PCUserPrefsKeys.InputActionRotateCameraUpSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_TiltCameraUp, InputUICategory.Camera));

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper(RotateCameraDown, new Dictionary<int, int>() { { 1, 17 }, { 7, 17 }, { 5, 17 }, { 15, 19 } }, PCUserPrefsKeys.InputActionRotateCameraDownKey,
                new Dictionary<int, int>() { { 1, 68 }, { 5, 55 }, { 7, 69 }, { 15, 20 } }, PCUserPrefsKeys.InputActionRotateCameraDownSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_TiltCameraDown, InputUICategory.Camera));
            

            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper("RotateBuilding", new Dictionary<int, int>() { { 7, 64 } }, PCUserPrefsKeys.InputActionRotateBuildingKey,
                new Dictionary<int, int>() { { 7, 65 } }, PCUserPrefsKeys.InputActionRotateBuildingSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_InputAction_RotateBuilding, InputUICategory.Other));


            // QuickSave and QuickLoad also use their property values as names; ChangeInputBinding
            // compares against QuickLoad to set IsQuickLoadKeyBeingChanged.
            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper(QuickSave, new Dictionary<int, int>() { 
                { 1, 27 }, 
                { 2, 5 }, 
                { 3, 6 }, 
                { 5, 22 }, 
                { 7, 27 } }, PCUserPrefsKeys.InputActionQuickSaveKey,
                new Dictionary<int, int>() { { 1, 65 }, { 2, 14 }, 
                    { 3, 10 }, 
                    { 5, 52 }, 
                    { 7, 66 } }, PCUserPrefsKeys.InputActionQuickSaveSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_QuickSaveButton, InputUICategory.Other));

            // Its first enumerated key is 0, so its defaults are read from the first keyboard map
            // rather than from map 1.
            CustomizableActionsAndMapCategories.Add(new PCInputActionBindingHelper(QuickLoad, new Dictionary<int, int>() {
                    { 0, 3 },
                    { 1, 28 },
                    { 2, 6 },
                    { 3, 7 },
                    { 5, 23 },
                    { 7, 28 } }, 
                PCUserPrefsKeys.InputActionQuickLoadKey,
                new Dictionary<int, int>() {
                    { 0, 10 }, 
                    { 1, 66 }, 
                    { 2, 15 }, 
                    { 3, 11 }, 
                    { 5, 53 },
                    { 7, 67 } }, 
                PCUserPrefsKeys.InputActionQuickLoadSecondaryKey,
                LocalizationStaticKeys.PAUSEMENUVIEW_QuickLoadButton, InputUICategory.Other));
        }
        
        /// <summary>
        /// Captures each helper's default and current keys from a single keyboard map, the one at
        /// the first enumerated primary key, and the other maps listed are expected to agree. The
        /// secondary default is read with that same key, so the secondary dictionary must contain
        /// it or the lookup throws. A key past the end of the map list is logged, and that helper
        /// keeps its unset keys.
        /// </summary>
        private void SetDefaultBindingsForCustomizableInputActions()
        {
            var mapsList = GetKeyboardMaps();
            foreach (var inputActionHelper in CustomizableActionsAndMapCategories)
            {
                var firstIndex = inputActionHelper.CategoryAndActionIdsPrimary.Keys.FirstOrDefault();
                if (firstIndex >= mapsList.Count)
                {
                    Debug.LogError($"Category with index {firstIndex} doesn't exist, as there are {mapsList.Count} maps.");
                    continue;
                }
                
                var map = mapsList[firstIndex];
                if (map != null)
                {
                    var defaultKeycode = map.ButtonMaps[inputActionHelper.CategoryAndActionIdsPrimary[firstIndex]].keyCode;
                    inputActionHelper.DefaultKeyCodePrimary = defaultKeycode;
                    inputActionHelper.CurrentKeyCodePrimary = defaultKeycode;

                    var defaultKeycodeSecondary = map.ButtonMaps[inputActionHelper.CategoryAndActionIdsSecondary[firstIndex]].keyCode;
                    inputActionHelper.DefaultKeyCodeSecondary = defaultKeycodeSecondary;
                    inputActionHelper.CurrentKeyCodeSecondary = defaultKeycodeSecondary;
                }
            }
        }        
        /// <summary>
        /// Rebinds an action in every keyboard map listed in the chosen dictionary and stores the
        /// new key in preferences. An unknown name changes nothing, and a map whose ButtonMaps is
        /// too short for its index is skipped. Each dictionary key must still be a valid position
        /// in the keyboard map list. The QuickLoad flag is set before the lookup.
        /// </summary>
        public void ChangeInputBinding(string actionName, KeyCode newKeyCode, bool primary)
        {
            if (actionName == QuickLoad)
            {
                IsQuickLoadKeyBeingChanged = true;
            }
            
            var inputActionHelper = CustomizableActionsAndMapCategories.Find(h => h.ActionName == actionName);
            if (inputActionHelper != null)
            {
                var dict = primary ? inputActionHelper.CategoryAndActionIdsPrimary : inputActionHelper.CategoryAndActionIdsSecondary;
                
                foreach (var index in primary ? inputActionHelper.CategoryAndActionIdsPrimary.Keys : inputActionHelper.CategoryAndActionIdsSecondary.Keys)
                {
                    // The keyboard map list is rebuilt for every index.
                    var map = GetKeyboardMaps()[index];
                    if (map != null && map.ButtonMaps.Count > dict[index])
                    {
                        map.ButtonMaps[dict[index]].keyCode = newKeyCode;
                        if (primary)
                            inputActionHelper.CurrentKeyCodePrimary = newKeyCode;
                        else
                            inputActionHelper.CurrentKeyCodeSecondary = newKeyCode;
                        
                        var userPrefKey = primary ? inputActionHelper.UserPrefKeysPrimary : inputActionHelper.UserPrefKeysSecondary;
                        // The preference is written once per updated map, each time with the same
                        // value.
                        SaveActionBindingToUserPrefs(userPrefKey, newKeyCode);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the KeyCode's enum name as a string; a null key is skipped.
        /// </summary>
        private void SaveActionBindingToUserPrefs(UserPrefsKeys<string> key, KeyCode keyCode)
        {
            if (key != null)
            {
                VMUserPrefsManager.SetValue(key, keyCode.ToString());
            }
        }

        /// <summary>
        /// Applies stored key names over the defaults for both primary and secondary bindings.
        /// Names parse case-insensitively, and an empty or unparsable value leaves the maps and the
        /// current key untouched. A null map is logged, while a map with too few ButtonMaps is
        /// skipped silently.
        /// </summary>
        private void LoadActionBindingsFromUserPrefs()
        {
            foreach (var inputActionHelper in CustomizableActionsAndMapCategories)
            {
                if (VMUserPrefsManager.HasKey(inputActionHelper.UserPrefKeysPrimary))
                {
                    var savedKeyCode = VMUserPrefsManager.GetValue(inputActionHelper.UserPrefKeysPrimary);
                    if (!savedKeyCode.IsNullOrEmpty())
                    {
                        foreach (var index in inputActionHelper.CategoryAndActionIdsPrimary.Keys)
                        {
                            var map = GetKeyboardMaps()[index];
                            if (map != null && map.ButtonMaps.Count > inputActionHelper.CategoryAndActionIdsPrimary[index])
                            {
                                if (Enum.TryParse(savedKeyCode, true, out KeyCode keyCodeParsed))
                                {
                                    map.ButtonMaps[inputActionHelper.CategoryAndActionIdsPrimary[index]].keyCode = keyCodeParsed;
                                    inputActionHelper.CurrentKeyCodePrimary = keyCodeParsed;
                                }
                            }
                            else if (map == null)
                            {
                                Debug.LogError($"Couldn't find map with index {index} while loading saved binding for input action {inputActionHelper.ActionName}");
                            }
                        }
                    }
                }

                if (VMUserPrefsManager.HasKey(inputActionHelper.UserPrefKeysSecondary))
                {
                    var savedKeyCode = VMUserPrefsManager.GetValue(inputActionHelper.UserPrefKeysSecondary);
                    if (!savedKeyCode.IsNullOrEmpty())
                    {
                        foreach (var index in inputActionHelper.CategoryAndActionIdsSecondary.Keys)
                        {
                            var map = GetKeyboardMaps()[index];
                            if (map != null && map.ButtonMaps.Count > inputActionHelper.CategoryAndActionIdsSecondary[index])
                            {
                                if (Enum.TryParse(savedKeyCode, true, out KeyCode keyCodeParsed))
                                {
                                    map.ButtonMaps[inputActionHelper.CategoryAndActionIdsSecondary[index]].keyCode = keyCodeParsed;
                                    inputActionHelper.CurrentKeyCodeSecondary = keyCodeParsed;
                                }
                            }
                            else if (map == null)
                            {
                                Debug.LogError($"Couldn't find map with index {index} while loading saved binding for input action {inputActionHelper.ActionName}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts back the defaults captured in Start, but only for bindings whose current key
        /// differs. The restored value is saved, so the preference then holds the default's name
        /// rather than being removed.
        /// </summary>
        public void RestoreDefaultBindings()
        {
            foreach (var inputActionHelper in CustomizableActionsAndMapCategories)
            {
                if (inputActionHelper.CurrentKeyCodePrimary != inputActionHelper.DefaultKeyCodePrimary)
                {
                    foreach (var index in inputActionHelper.CategoryAndActionIdsPrimary.Keys)
                    {
                        var map = GetKeyboardMaps()[index];
                        if (map != null)
                        {
                            map.ButtonMaps[inputActionHelper.CategoryAndActionIdsPrimary[index]].keyCode = inputActionHelper.DefaultKeyCodePrimary;
                            inputActionHelper.CurrentKeyCodePrimary = inputActionHelper.DefaultKeyCodePrimary;
                            SaveActionBindingToUserPrefs(inputActionHelper.UserPrefKeysPrimary, inputActionHelper.DefaultKeyCodePrimary);
                        }
                    }
                }

                if (inputActionHelper.CurrentKeyCodeSecondary != inputActionHelper.DefaultKeyCodeSecondary)
                {
                    foreach (var index in inputActionHelper.CategoryAndActionIdsSecondary.Keys)
                    {
                        var map = GetKeyboardMaps()[index];
                        if (map != null)
                        {
                            map.ButtonMaps[inputActionHelper.CategoryAndActionIdsSecondary[index]].keyCode = inputActionHelper.DefaultKeyCodeSecondary;
                            inputActionHelper.CurrentKeyCodeSecondary = inputActionHelper.DefaultKeyCodeSecondary;
                            SaveActionBindingToUserPrefs(inputActionHelper.UserPrefKeysSecondary, inputActionHelper.DefaultKeyCodeSecondary);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keyboard maps in the order GetAllMaps returns them. The helper dictionaries' keys are
        /// positions in this list, so a change in map order or count shifts every binding. A new
        /// list is built on each call.
        /// </summary>
        private List<ControllerMap> GetKeyboardMaps()
        {
            return Player.controllers.maps.GetAllMaps().ToList().FindAll(m => m.controllerType == ControllerType.Keyboard);
        }

        /// <summary>
        /// True while at least one enable of the context has not been matched by a disable.
        /// </summary>
        public bool IsSecondaryContextActive(EInputContext context)
        {
            return ActiveSecondaryInputContexts.Contains(context);
        }

        /// <summary>
        /// Raises EventAnyButtonPressed without any input, ignoring the joystick check and the
        /// blockers.
        /// </summary>
        public void FakeAnyInput()
        {
            EventAnyButtonPressed?.Invoke();
        }

        /// <summary>
        /// Clears the EventSystem selection, and does nothing when there is no EventSystem.
        /// </summary>
        public void DeselectAnyUiComponent()
        {
            if (EventSystem.current)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
        
        /// <summary>
        /// Applies only to the input behavior at index 0; Awake calls it with the stored
        /// preference.
        /// </summary>
        public void ChangeMouseSensitivity(float sensitivity)
        {
            Player.controllers.maps.InputBehaviors[0].mouseXYAxisSensitivity = sensitivity;
        }

    }
}
