/*
 * Drives an RTS-style camera rig in which a pivot transform (targetTransform) is moved over the
 * ground by keyboard, gamepad, mouse panning and screen-edge scrolling. The pivot also rotates in
 * yaw and in a clamped pitch, can be eased towards a followed transform, and is clamped to map
 * limits, while the camera sits on the pivot's local -Z axis at a distance set by a 0..1 zoom
 * value. Each frame, Update (or FixedUpdate when useFixedUpdate is set) switches the camera on or
 * off from the static lock set, refreshes the mouse position and runs CameraUpdate, which moves,
 * follows, rotates, limits, then computes heights. HeightCalculation lifts the pivot above a
 * height smoothed over a 13 by 13 block of terrain tiles, applies zoom input, raises the camera
 * with repeated raycasts and aims it back at the pivot. Speed multipliers come from the settings
 * manager and are refreshed on its change event, and other code reads the static Instance, the
 * cursor's ground hit and the last-frame movement data.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;

namespace PC.WorldView
{
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("RTS Camera")]
    public class RTS_Camera : MonoBehaviour
    {
        /// <summary>
        /// Runs at subsystem registration, before the first scene loads on entering play mode, so a
        /// stale Instance from an earlier play session is cleared even when Unity skips the domain
        /// reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            Instance = null;
        }

        /// <summary>
        /// Awake and OnEnable use this directly, so injection must be complete before they run.
        /// </summary>
        [Inject] Settings.PCSettingsManager SettingsManager;
        [Inject] PCDefaults Defaults;
        [Inject] IGameManager GameManager;

        [Inject] Onboarding.PCOnboardingSequenceManager OnboardingSequenceManager;
        [Inject] LevelGenerator.PCLevelGeneratorManager LevelGeneratorManager;
        [Inject] PCInput.IInputManager InputManager;
        
        public int WorldSizeParametersAssignedToGridUnitsPerTile = 5;
        
        /// <summary>
        /// Any object in this set keeps the camera component disabled (see
        /// UpdateMainCameraActivity). Because it is a set, adding the same object twice still needs
        /// only one unlock call to clear it.
        /// </summary>
        private static HashSet<GameObject> CameraActivityLockObjects = new HashSet<GameObject>();
        public static void LockMainCameraActivityByObject(GameObject sender) => CameraActivityLockObjects.Add(sender);

        public static void UnlockMainCameraActivityByObject(GameObject sender) => CameraActivityLockObjects.Remove(sender);

        /// <summary>
        /// Set in Awake to the most recently awoken instance and reset to null by
        /// ResetStaticFieldsOnGameStart.
        /// </summary>
        public static RTS_Camera Instance;

        private Camera ThisCamera;
        public Camera GetThisCamera => ThisCamera;

        private Transform ThisTransform;

        public Transform CameraTarget;
        /// <summary>
        /// Cached result of CursorGroundPos, reused for the rest of the frame recorded in
        /// LastCursorGroundPosFromFrame.
        /// </summary>
        [HideInInspector] public Vector3 LastCursorGroundPos;
        [HideInInspector] public bool WasSomeMovements;
        public bool WasForwardMovement;
        int LastCursorGroundPosFromFrame;

        public int lastTab;
        private Transform targetTransform;
        public Transform TargetTransform => targetTransform;

        /// <summary>
        /// Chooses which of Update or FixedUpdate drives the camera. Exactly one of them runs the
        /// per-frame work.
        /// </summary>
        public bool useFixedUpdate;

        // MOVEMENT SPEED
        [Header("Horizontal Movement")]
        public float _minZoomkeyboardMovementSpeed = 75f;
        /// <summary>
        /// These speeds are lerped by zoomPos in Move, so the camera pans faster when zoomed out.
        /// For example, 75 at zoomPos 0, 312.5 at 0.5 and 550 at 1.
        /// </summary>
        public float _maxZoomkeyboardMovementSpeed = 550f;

        public float _MinZoomGamepadMovementSpeed = 75f;
        public float _MaxZoomGamepadMovementSpeed = 550f;

        /// <summary>
        /// These getters return 0 when the matching input kind is turned off, so Lerp(0, 0,
        /// zoomPos) zeroes the movement without any extra check in Move.
        /// </summary>
        private float MinZoomKeyboardMovementSpeed => useKeyboardInput ? _minZoomkeyboardMovementSpeed : 0;

        private float MaxZoomKeyboardMovementSpeed => useKeyboardInput ? _maxZoomkeyboardMovementSpeed : 0;

        private float MinZoomGamepadMovementSpeed => UseGamepadMovement ? _MinZoomGamepadMovementSpeed : 0;

        private float MaxZoomGamepadMovementSpeed => UseGamepadMovement ? _MaxZoomGamepadMovementSpeed : 0;

        /// <summary>
        /// Picks the gamepad or keyboard speed range from whether the input manager reports a
        /// joystick.
        /// </summary>
        private float MinZoomMovementSpeed => InputManager.IsJoystick ? MinZoomGamepadMovementSpeed : MinZoomKeyboardMovementSpeed;

        private float MaxZoomMovementSpeed => InputManager.IsJoystick ? MaxZoomGamepadMovementSpeed : MaxZoomKeyboardMovementSpeed;

        public float minScreenEdgeMovementSpeed = 75f;
        public float maxScreenEdgeMovementSpeed = 550f;
        /// <summary>
        /// Screen-edge speed factor in the range 0..1. Move resets it to 0 when the cursor has just
        /// come from outside the view, then ramps it up so edge scrolling starts gently.
        /// </summary>
        private float screenEdgeMovementSpeedDumper = 1;

        public float followingSpeed = 5f;

        /// <summary>
        /// Used only by middle-button panning in Move, again lerped by zoomPos.
        /// </summary>
        public float minZoomPanningSpeed = 10f;
        public float maxZoomPanningSpeed = 10f;

        // ROTATION
        public float _mouseRotationSpeed = 10f;
        public float _GamepadRotationSpeed = 100f;
        public float _KeyboardRotationSpeed = 300f;

        private float MouseRotationSpeed => useMouseRotation ? _mouseRotationSpeed : 0;
        private float GamepadRotationSpeed => UseGamepadRotation ? _GamepadRotationSpeed : 0;
        private float KeyboardRotationSpeed => useKeyboardRotation ? _KeyboardRotationSpeed : 0;

        /// <summary>
        /// With mouse rotation active the mouse speed is used. Otherwise the gamepad speed applies
        /// while either secondary stick axis is non-zero, and the keyboard speed applies when the
        /// stick is idle.
        /// </summary>
        private float RotationSpeed
        {
            get
            {
                if (!InputManager.IsMouseRotation)
                {
                    if (InputManager.SecondaryHorizontal == 0 && InputManager.SecondaryVertical == 0)
                        return KeyboardRotationSpeed;
                    return GamepadRotationSpeed;
                }
                return MouseRotationSpeed;
            }
        }

        /// <summary>
        /// Pitch input comes from the mouse Y axis in mouse rotation mode. Otherwise it comes from
        /// the secondary stick's vertical axis, falling back to the rotate-up/down keys (-1, 0 or
        /// 1) when the stick is at 0.
        /// </summary>
        private float RotationXValue
        {
            get
            {
                if (!InputManager.IsMouseRotation)
                {
                    if (InputManager.SecondaryVertical == 0)
                        return VerticalRotationDirection;
                    return InputManager.SecondaryVertical;
                }
                return MouseAxis.y;
            }
        }

        /// <summary>
        /// Yaw input, chosen the same way as RotationXValue but from the horizontal axes and the
        /// rotate-left/right keys.
        /// </summary>
        private float RotationYValue
        {
            get
            {
                if (!InputManager.IsMouseRotation)
                {
                    if (InputManager.SecondaryHorizontal == 0)
                        return HorizontalRotationDirection;
                    return InputManager.SecondaryHorizontal;
                }
                return MouseAxis.x;
            }
        }
        private Vector3 rotatePivotPosition = new Vector3(0, -666, 0);
            
        
        // CONFIG
        public bool autoHeight = true;

        /// <summary>
        /// Layer mask for the ground raycasts in HeightCalculation, CursorGroundPos and
        /// DistanceToGround.
        /// </summary>
        public LayerMask groundMask = 1 << 3; 	// terrain only by default
        public LayerMask obstacleMask = 1 << 3; 	// terrain only by default

        public float zoomDampening = 5.0f;
        /// <summary>
        /// Added to maxZoom to form the ceiling above the ground that the camera's height is
        /// clamped to in HeightCalculation.
        /// </summary>
        public float minTargetHeight = 5f;

        /// <summary>
        /// Floor kept between the camera and the smoothed ground under it. defaultMinCameraHeight
        /// stores the inspector value in Awake.
        /// </summary>
        public float minCameraHeight = 20f;
        public float defaultMinCameraHeight = 20f;

        public float ParabolicZoomThreshold = 150;
        public float ParabolicZoomHeighDifference = 1;

        /// <summary>
        /// Camera distance from the pivot at zoomPos 1 (maxZoom) and at zoomPos 0 (minZoom). With
        /// 10 and 15, zoomPos 0.5 places the camera 12.5 units back.
        /// </summary>
        public float maxZoom = 15f;
        public float minZoom = 10f;

        public float defaultMinZoom = 10f;
        
        /// <summary>
        /// Every zoom sensitivity is scaled by the zoom-speed setting multiplier, which is
        /// refreshed from the settings manager.
        /// </summary>
        public float keyboardZoomingSensitivity => _ZoomSpeedValueMultiplicator * BaseKeyboardZoomingSensitivity; 
        public float BaseKeyboardZoomingSensitivity = 2.0f;

        public float gamepadZoomingSensitivity => _ZoomSpeedValueMultiplicator * BaseGamepadZoomingSensitivity; 
        public float BaseGamepadZoomingSensitivity = 0.4f;

        public float scrollWheelZoomingSensitivity => _ZoomSpeedValueMultiplicator * BaseScrollWheelZoomingSensitivity; 
        /// <summary>
        /// Negative, so a positive scroll value lowers targetZoomPos and brings the camera closer.
        /// </summary>
        public float BaseScrollWheelZoomingSensitivity = -5.0f;

        /// <summary>
        /// Returns the current smoothed zoom value in 0..1, not a per-frame change.
        /// </summary>
        public float GetZoomDelta() => zoomPos;

        public bool FollowingTarget => targetFollow != null;

        public bool limitMap = true;
        /// <summary>
        /// Map bounds for the pivot's local X and Z, applied in LimitPosition. The ±1 offsets are
        /// kept by ScaleWorldSizeParameters.
        /// </summary>
        public float limitMinX = -500f + 1;
        public float limitMinY = -500f + 1;
        public float limitMaxX = 500f - 1;
        public float limitMaxY = 500f - 1;
        
        /// <summary>
        /// When false, SetTarget ignores new targets until ResetTarget runs.
        /// </summary>
        private bool TargetCanBeOverwrite = true;
        public bool useScreenEdgeInput = true;
        /// <summary>
        /// Width in pixels of the screen strips that trigger edge scrolling.
        /// </summary>
        public float screenEdgeBorder = 5f;

        /// <summary>
        /// Cleared by panning and by rotation, and set again only once the cursor is outside every
        /// edge strip. This stops edge scrolling that would otherwise start right after a pan or
        /// rotate ends with the cursor at an edge.
        /// </summary>
        private bool canScreenEdgeInput = true;
    
//     Use keyboard to move the camera
        public bool useKeyboardInput = true;

        public bool UseGamepadMovement = true;

        //     Use key to speed up movement speed
        //     Speed up factor
        public KeyCode keyboardSpeedUpKey = KeyCode.LeftShift;
        /// <summary>
        /// The gamepad or keyboard value is picked per frame by SpeedUpValue and used by the move,
        /// rotation and zoom speed-up getters.
        /// </summary>
        public float keyboardSpeedUpValue = 3f;
        public float gamepadSpeedUpValue = 3f;

        /// <summary>
        /// Seconds a held gamepad speed-up takes to reach its full multiplier. A keyboard speed-up
        /// applies at once.
        /// </summary>
        public float gamepadMoveSpeedUpAccelerationTime = 1f;
        public float gamepadRotateSpeedUpAccelerationTime = 1f;

        private float SpeedUpValue => InputManager.IsJoystick ? gamepadSpeedUpValue : keyboardSpeedUpValue;

        /// <summary>
        /// Used as SmoothMoveFactor * unscaled delta time in the magnitude lerp of Move. With 0.5
        /// at 60 fps, t is about 0.008 per frame, so speed builds up gradually.
        /// </summary>
        public float SmoothMoveFactor = 0.5f;

        [Header("Smooth Move Dampening")]
        [Header("Zooming")]
        public float AvarageSmoothedTileHeight = 16;
                    
        /// <summary>
        /// Settings-driven multipliers set by the Refresh methods as Lerp(min, max, setting value).
        /// </summary>
        private float _SpeedUpValueMultiplicator = 1;
        private float _ZoomSpeedValueMultiplicator = 1;

        public bool usePanning = true;
        public KeyCode panningKey = KeyCode.Mouse2;

//     Use key to zoom the camera
        public bool useKeyboardZooming = true;

        public bool useScrollwheelZooming = true;
        public string zoomingAxis = "Mouse ScrollWheel";

        // Locking zooming by many game objects
        public HashSet<GameObject> ZoomLockedSources = new HashSet<GameObject>();
        public bool useKeyboardRotation = true;
        public bool UseGamepadRotation = true;
        public KeyCode rotateRightKey = KeyCode.X;
        public KeyCode rotateLeftKey = KeyCode.Z;

        public bool useMouseRotation = true;
        public KeyCode mouseRotationKey = KeyCode.Mouse1;

        /// <summary>
        /// Raised from UpdateLastData whenever the screen size differs from the size stored on the
        /// previous call.
        /// </summary>
        public event Action ScreenResolutionChanged;

        public Vector3 MousePosition { get; private set; }

        /// <summary>
        /// Holds the last mouse position that was inside the view. CursorGroundPos raycasts from
        /// this, so the ground point stays valid while the cursor is outside the window.
        /// </summary>
        public Vector3 ConfinedMousePosition { get; private set; }

        /// <summary>
        /// Returns zero while an external input blocker or UI movement mode is active, so Move
        /// ignores directional input in those states.
        /// </summary>
        Vector2 InputVector
        {
            get
            {
                if (InputManager.IsAnyExternalBlockerActive() || InputManager.IsInUIMovementMode)
                    return Vector2.zero;

                return InputManager.MoveAxisRawVector;
            }
        }

        /// <summary>
        /// Returns false when the application does not have focus. Otherwise it converts
        /// MousePosition to viewport space and accepts 0..1 inclusive on both axes.
        /// </summary>
        public bool IsCursorInViewArea()
        {
            if (!Application.isFocused)
                return false;

            var viewPortPos = ThisCamera.ScreenToViewportPoint(MousePosition);

            if (viewPortPos.x < 0 || viewPortPos.x > 1)
                return false;

            if (viewPortPos.y < 0 || viewPortPos.y > 1)
                return false;

            return true;
        }

        /// <summary>
        /// Reports 0 for near-zero input and while the pointer is over UI that blocks scrolling, so
        /// the wheel scrolls UI instead of zooming the camera.
        /// </summary>
        public float ScrollWheel
        {
            get
            {
                var value = InputManager.MouseScrollWheel;

                if (value.IsAlmostZero() || IsBlockingUIObjectHovered())
                    return 0;

                return value;
            }
        }
        
        /// <summary>
        /// Zoom speed-up is milder than movement speed-up. For example, SpeedUpValue 3 gives 1 + 3
        /// * 0.1 = 1.3.
        /// </summary>
        private float ZoomSpeedMultiply => InputManager.IsMovementSpeedUpActive ? 1 + SpeedUpValue * .1f : 1;

        /// <summary>
        /// Reused on every call so the UI raycast does not allocate a new list each frame.
        /// </summary>
        private List<UnityEngine.EventSystems.RaycastResult> InputRaycastResultCache = new List<UnityEngine.EventSystems.RaycastResult>();

        /// <summary>
        /// Only a true result is cached for the frame. A false result is worked out again on each
        /// call.
        /// </summary>
        private int LastFoundBlockingUIAtFrame = -1;
        //     Check if mouse is over a blocking object (GUI.Window for example)
        private bool IsBlockingUIObjectHovered()
        {
            // While an onboarding sequence that does not lock the camera is running, UI never
            // blocks camera scrolling.
            if (OnboardingSequenceManager.GetState().CurrentSequence != null &&
                !OnboardingSequenceManager.GetState().CurrentSequence.LockCamera)
                return false;

            if (LastFoundBlockingUIAtFrame == Time.frameCount)
                return true;

            bool result = false;

            // External blockers count as blocking UI without any raycast.
            if (InputManager.IsAnyExternalBlockerActive())
            {
                result = true;
            }
            else if (InputManager.IsPointerOverGameObject)
            {
                var raycastResults = InputRaycastResultCache;
                // Reuses the terrain grid controller's raycast results when it has them, so the UI
                // is not raycast twice in a frame. Otherwise it raycasts here at the raw mouse
                // position.
                if (TerrainGrid.PCTerrainGridController.InputRaycastResultCache != null)
                {
                    raycastResults = TerrainGrid.PCTerrainGridController.InputRaycastResultCache;
                }
                else
                {
                    var pointerEventData =
                        new PointerEventData(EventSystem.current)
                        {
                            position = Input.mousePosition,
                        };
                    UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerEventData, raycastResults);
                }

                if (raycastResults.Count > 0)
                {
                    var isMainBlockingObjectHovered = false;
                    // In the graphics settings view, a top-most hit under an
                    // IInputMainBlockingObject parent lets the wheel through and skips the per-hit
                    // check below.
                    if (IsGraphicSettingsView)
                    {
                        var firstRaycastHitResult = raycastResults[0];
                        var scrollHandler = firstRaycastHitResult.gameObject.transform.GetComponentInParent<PC.PCInput.IInputMainBlockingObject>();
                        if (scrollHandler != null)
                        {
                            result = false;
                            isMainBlockingObjectHovered = true;
                        }
                    }
                    
                    if (!isMainBlockingObjectHovered)
                    {
                        // Blocks as soon as any hit has no IInputDontBlockMouseScroll in its
                        // parents. Only hits where every object opts out let the wheel reach the
                        // camera.
                        foreach (var rr in raycastResults)
                        {
                            var scrollHandler = rr.gameObject.GetComponentInParent<PC.PCInput.IInputDontBlockMouseScroll>();

                            if (scrollHandler == null)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (result)
                LastFoundBlockingUIAtFrame = Time.frameCount;

            return result;
        }

        //     xdir of mouse
        //     ydir of mouse
        private Vector2 MouseAxis => InputManager.MouseAxis;

        /// <summary>
        /// Returns 1 when speed-up is not held. While held, mouse-rotation mode uses 1 + 0.5 *
        /// SpeedUpValue (3 gives 2.5) and other modes use SpeedUpValue itself. The getter also
        /// advances or resets movementSpeedUpTime, so reading it changes state.
        /// </summary>
        private float MoveSpeedMultiply
        {
            get
            {
                if (InputManager.IsMovementSpeedUpActive)
                {
                    var multiplier = InputManager.IsMouseRotation ? 1 + 0.5f * SpeedUpValue : SpeedUpValue;

                    if (InputManager.IsJoystick)
                    {
                        movementSpeedUpTime += Time.unscaledDeltaTime;
                        // Gamepad speed-up ramps in. With SpeedUpValue 3 and an acceleration time
                        // of 1 s, half a second of holding gives Lerp(1, 3, 0.5) = 2, and
                        // Mathf.Lerp caps it at 3 after that.
                        return Mathf.Lerp(1.0f, multiplier, movementSpeedUpTime / gamepadMoveSpeedUpAccelerationTime);
                    }

                    movementSpeedUpTime = 0;
                    return multiplier;
                }

                movementSpeedUpTime = 0;
                return 1.0f;
            }
        }

        /// <summary>
        /// Returns 0 when both or neither key is held, 1 when only IsRotateLeft is held and -1 when
        /// only IsRotateRight is held.
        /// </summary>
        private int HorizontalRotationDirection
        {
            get
            {
                bool lt = InputManager.IsRotateRight;
                bool rt = InputManager.IsRotateLeft;

                if (rt == lt)
                    return 0;

                if (rt)
                    return 1;

                if (lt)
                    return -1;

                return 0;
            }
        }

        /// <summary>
        /// Returns 0 when both or neither key is held, 1 when only IsRotateDown is held and -1 when
        /// only IsRotateUp is held.
        /// </summary>
        private int VerticalRotationDirection
        {
            get
            {
                bool lt = InputManager.IsRotateUp;
                bool rt = InputManager.IsRotateDown;

                if (rt == lt)
                    return 0;

                if (rt)
                    return 1;

                if (lt)
                    return -1;

                return 0;
            }
        }

        /// <summary>
        /// Same ramp as MoveSpeedMultiply but for rotation, with its own timer and the plain
        /// SpeedUpValue as the full multiplier.
        /// </summary>
        private float RotationSpeedMultiply
        {
            get
            {
                if (InputManager.IsRotationSpeedUpActive)
                {
                    if (InputManager.IsJoystick)
                    {
                        rotationSpeedUpTime += Time.unscaledDeltaTime;
                        return Mathf.Lerp(1.0f, SpeedUpValue, rotationSpeedUpTime / gamepadRotateSpeedUpAccelerationTime);
                    }

                    rotationSpeedUpTime = 0;
                    return SpeedUpValue;
                }

                rotationSpeedUpTime = 0;
                return 1.0f;
            }
        }

        /// <summary>
        /// Seconds a gamepad speed-up has been held. These are reset to 0 whenever speed-up is
        /// released or keyboard input is used.
        /// </summary>
        float movementSpeedUpTime = 0;
        float rotationSpeedUpTime = 0;

        /// <summary>
        /// Frame time clamped to at most 1/30 s in CameraUpdate. All per-frame steps use it, so a
        /// long hitch moves the camera no further than one 30 fps frame would.
        /// </summary>
        private float ClampedUnscaledDeltaTime = 0f;

        /// <summary>
        /// When set, CameraUpdate skips move, follow and rotate, unless IsGraphicSettingsView is
        /// also set. The limit and height steps still run.
        /// </summary>
        [HideInInspector] public bool LockCameraControll = false;

        [HideInInspector] public bool IsGraphicSettingsView = false;

        /// <summary>
        /// Turns off only the right-edge strip of screen-edge scrolling.
        /// </summary>
        [HideInInspector] public bool LockMouseRightEdgeCameraMove = false;
        
        void Awake()
        {
            // Stores the inspector values before ScaleWorldSizeParameters or other code can change
            // the working values.
            defaultMinCameraHeight = minCameraHeight;
            defaultMinZoom = minZoom;
            
            Instance = this;
            ThisCamera = GetComponent<Camera>();

            // Disables every AudioListener in the scene except one on this camera's object or on
            // its direct children.
            foreach (var camera in GameObject.FindObjectsOfType<AudioListener>())
            {
                if (camera.gameObject == ThisCamera.gameObject)
                    continue;

                if (camera.transform.parent == ThisCamera.transform)
                    continue;

                camera.enabled = false;
            }

            ThisTransform = this.transform;

            // Seeds the Last* fields so the first frame's movement check compares against the
            // starting pose.
            UpdateLastData();

            // The camera starts disabled outside a game, and UpdateMainCameraActivity switches it
            // on once a game is running and no locks are held.
            if (!PCGameController.isDuringGame)
            {
                ThisCamera.enabled = false;
            }
            
            RefreshSpeedUpValueMultiplicator();
            RefreshZoomSpeedValueMultiplicator();
            // Subscribed here and again in OnEnable. The unsubscribe before subscribing in
            // OnEnable keeps exactly one handler when both run.
            SettingsManager.ModifiedNonSerializedSettingsValue += ModifiedSettingsValue;
        }
        
        /// <summary>
        /// Removing before adding makes this idempotent, so re-enabling never registers the handler
        /// twice.
        /// </summary>
        void OnEnable()
        {
            SettingsManager.ModifiedNonSerializedSettingsValue -= ModifiedSettingsValue;
            SettingsManager.ModifiedNonSerializedSettingsValue += ModifiedSettingsValue;
        }

        void OnDisable()
        {
            SettingsManager.ModifiedNonSerializedSettingsValue -= ModifiedSettingsValue;
        }

        /// <summary>
        /// Only the camera-speed and zoom-speed settings affect this component. Other setting types
        /// are ignored.
        /// </summary>
        void ModifiedSettingsValue(Settings.PCSettingsManager.SettingsType settingsType)
        {
            switch (settingsType)
            {
                case PC.Settings.PCSettingsManager.SettingsType.CameraSpeed:
                {
                    RefreshSpeedUpValueMultiplicator();
                    break;
                }
                case PC.Settings.PCSettingsManager.SettingsType.ZoomSpeed:
                {
                    RefreshZoomSpeedValueMultiplicator();
                    break;
                }
            }
        }

        void RefreshSpeedUpValueMultiplicator()
        {
            var value = SettingsManager.GetCurrentValue(PC.Settings.PCSettingsManager.SettingsType.CameraSpeed);

            var minValue = Defaults.MinCameraSpeedSettingValue();
            var maxValue = Defaults.MaxCameraSpeedSettingValue();

            // Mathf.Lerp clamps the setting value to 0..1. For example, min 0.5, max 2 and value
            // 0.5 give 1.25.
            _SpeedUpValueMultiplicator = Mathf.Lerp(minValue, maxValue, value);
        }

        void RefreshZoomSpeedValueMultiplicator()
        {
            var value = SettingsManager.GetCurrentValue(PC.Settings.PCSettingsManager.SettingsType.ZoomSpeed);

            var minValue = Defaults.MinZoomSpeedSettingValue();
            var maxValue = Defaults.MaxZoomSpeedSettingValue();

            _ZoomSpeedValueMultiplicator = Mathf.Lerp(minValue, maxValue, value);
        }

        void Start()
        {
            // Caps the application frame rate at 240.
            Application.targetFrameRate = 240;
            // Without an assigned CameraTarget the camera moves itself as the pivot.
            if (CameraTarget)
            {
                targetTransform = CameraTarget;
            }
            else
            {
                targetTransform = ThisTransform;
            }

            Setup();
        }

        // Cache zoom position and camera rotation
        public void Setup()
        {
            // Inverts the distance formula in HeightCalculation. With minZoom 10, maxZoom 15 and
            // local z -12.5, (12.5 - 10) / 5 = 0.5, and a camera closer than minZoom gives 0.
            targetZoomPos = zoomPos = Mathf.Max(0, -ThisTransform.localPosition.z - minZoom) / (maxZoom - minZoom);
            cameraRotation = ThisTransform.rotation;

            UpdateLastData();
        }

        void Update()
        {
            // Per-frame work runs only during a game that is not reloading or quitting, and only
            // when FixedUpdate is not the selected driver.
            if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting || useFixedUpdate)
                return;

            UpdateMainCameraActivity();

            UpdateMousePosition();

            CameraUpdate();
        }

        private void FixedUpdate()
        {
            // Runs the same sequence as Update, but only when useFixedUpdate is set.
            if (!useFixedUpdate)
                return;

            UpdateMainCameraActivity();

            UpdateMousePosition();

            CameraUpdate();
        }

        /// <summary>
        /// Enables the camera when a game is running and no lock objects are registered. Disables
        /// it when the game stops or any lock is added.
        /// </summary>
        void UpdateMainCameraActivity()
        {
            if (!ThisCamera.enabled && PCGameController.isDuringGame && CameraActivityLockObjects.IsNullOrEmpty())
            {
                ThisCamera.enabled = true;
            }
            else if (ThisCamera.enabled)
            {
                if (!PCGameController.isDuringGame || !CameraActivityLockObjects.IsNullOrEmpty())
                    ThisCamera.enabled = false;
            }
        }

        void UpdateMousePosition()
        {
            // With a joystick the virtual cursor is fixed at screen centre, so edge scrolling and
            // cursor raycasts use the middle of the screen.
            MousePosition = InputManager.IsJoystick
                ? new Vector3(Screen.width / 2f, Screen.height / 2f)
                : InputManager.MousePosition;

            if (IsCursorInViewArea())
            {
                ConfinedMousePosition = MousePosition;
            }
        }
        
        void CameraUpdate()
        {
            // All movement, rotation and zoom steps below share this clamped delta.
            ClampedUnscaledDeltaTime = Mathf.Clamp(Time.unscaledDeltaTime, 0, 1.0f / 30.0f);

            // A target focus lock blocks manual move and rotation so FollowTarget can finish.
            // Following still runs between them, so a manual move that calls ResetTarget stops
            // following in the same frame.
            if (!LockCameraControll)
            {
                if (!TargetFocusInputLock)
                    Move();

                if (FollowingTarget)
                    FollowTarget();

                if (!TargetFocusInputLock)
                    Rotation();
            }
            else if (IsGraphicSettingsView)
            {
                // In the graphics settings view the camera stays movable even while control is
                // locked, but target following is skipped.
                Move();
                Rotation();
            }
            // Limits are applied before heights so the ground is sampled at the clamped position.
            LimitPosition();
            HeightCalculation();

            // Stored for the next frame's Move, which checks whether the cursor was inside the
            // view on both frames.
            WasCursorInViewArea = IsCursorInViewArea();
        }

        /// <summary>
        /// Last applied per-frame movement, kept separately for keyboard and edge scrolling so each
        /// smooths its own speed.
        /// </summary>
        Vector3 LastMoveVector;
        Vector3 LastEdgeMoveVector;

        bool WasCursorInViewArea;
        
        //     MOVE
        void Move()
        {
            // Set once any input has moved the pivot this frame, so later input kinds (panning,
            // then edge scrolling) are skipped.
            bool wasScrollByASD = false;

//     KEYBOARD INPUT
//     get the keyboard input (normal keys)
            {
                var input = InputVector;
//     convert to 3D movement and give friendlier name
                if (input.IsNotZero())
                {
                    var desiredMove = new Vector3(input.x, 0, input.y);


                    // Make sure movement speed is equal in each direction
                    desiredMove *= MoveSpeedMultiply;

                    // Desired step is direction * speed-up * zoom-dependent speed * delta. For
                    // example, input (1, 0), zoomPos 0.5 and 1/60 s give 312.5 / 60, about 5.2
                    // units before the settings multiplier.
                    desiredMove *= Mathf.Lerp(MinZoomMovementSpeed, MaxZoomMovementSpeed, zoomPos);
                    desiredMove *= ClampedUnscaledDeltaTime;

                    //     rotate around the y axis (from Space.World to Space.Self)
                    desiredMove = Quaternion.Euler(new Vector3(0, targetTransform.eulerAngles.y, 0)) * desiredMove;
                    // The yaw rotation gives a world direction on the ground plane, and converting
                    // it to local space before Translate(Space.Self) keeps the pivot's pitch from
                    // tilting the motion into or out of the ground.
                    desiredMove = targetTransform.InverseTransformDirection(desiredMove);

                    desiredMove *= _SpeedUpValueMultiplicator;

                    // Only the speed is smoothed, while the direction follows the input at once.
                    // From rest with a desired 5 units, t = 0.5 / 60 gives about 0.04 units on the
                    // first frame.
                    var newMagnitude =
                        Mathf.Lerp(LastMoveVector.magnitude, desiredMove.magnitude,
                            SmoothMoveFactor * Time.unscaledDeltaTime);

                    desiredMove = desiredMove.normalized * newMagnitude;

                    LastMoveVector = desiredMove;

                    // and translate 
                    targetTransform.Translate(desiredMove, Space.Self);

                    // Any manual movement cancels target following.
                    ResetTarget();

                    wasScrollByASD = true;
                }
                else
                {
                    LastMoveVector = Vector3.zero;
                }
            }

// KEYBOARD PANNING
// Move the camera if we're using keyboard panning
            var panningKey = InputManager.IsPanning;

            // Panning runs only while the pan input is held and no directional input moved the
            // pivot this frame.
            if (!wasScrollByASD
                && usePanning
                && panningKey
               )
            {
                if (MouseAxis.IsNotZero())
                {
                    // The mouse axes are negated so the view moves opposite to the drag. Panning
                    // has no speed smoothing and no settings multiplier.
                    Vector3 pos = new Vector3(-MouseAxis.x, 0f, -MouseAxis.y);

                    if (pos.IsNotZero())
                    {
                        pos *= MoveSpeedMultiply;

                        pos *= Mathf.Lerp(minZoomPanningSpeed, maxZoomPanningSpeed, zoomPos);
                        pos *= ClampedUnscaledDeltaTime;

                        pos = Quaternion.Euler(new Vector3(0, targetTransform.eulerAngles.y, 0)) * pos;
                        pos = targetTransform.InverseTransformDirection(pos);

                        targetTransform.Translate(pos, Space.Self);

                        ResetTarget();
                    }
                }

                // Holding the pan input counts as movement even when the mouse is still, so edge
                // scrolling stays off and has to be re-armed afterwards.
                wasScrollByASD = true;
                canScreenEdgeInput = false;
            }

//     MOUSE ON SCREEN EDGE
            bool wasScreenEdgeInput = false;

            //     Move if the cursor is in the valid scrolling area
            if (!wasScrollByASD && useScreenEdgeInput && !InputManager.IsAnyExternalBlockerActive()
                && !IsMouseRotation
                && !InputManager.IsJoystick
               )
            {
                // Edge scrolling is skipped during mouse rotation and with a joystick, whose
                // cursor is held at screen centre.
                var dir = default(Vector3);
                // Screen coordinates start at the bottom-left, so downRect is the bottom strip and
                // upRect the top strip.
                Rect leftRect = new Rect(0, 0, screenEdgeBorder, Screen.height);
                Rect rightRect = new Rect(Screen.width - screenEdgeBorder, 0, screenEdgeBorder, Screen.height);
                Rect upRect = new Rect(0, Screen.height - screenEdgeBorder, Screen.width, screenEdgeBorder);
                Rect downRect = new Rect(0, 0, Screen.width, screenEdgeBorder);
                // Left wins over right and up wins over down when the cursor is in a corner strip
                // of both.
                dir.x = leftRect.Contains(MousePosition) ? -1 :
                    (LockMouseRightEdgeCameraMove || !rightRect.Contains(MousePosition) ? 0 : 1);
                dir.z = upRect.Contains(MousePosition) ? 1 : downRect.Contains(MousePosition) ? -1 : 0;
                
                // Edge scrolling does nothing while a loading screen is shown.
                if (dir.IsNotZero() && !GameManager.HasActiveLoadingScreen())
                {
                    if (canScreenEdgeInput)
                    {
                        if (screenEdgeMovementSpeedDumper < 1)
                        {
                            // Ramps the damper up in proportion to 0.9 * itself + 0.1. From 0 at
                            // 1/30 s it gains 0.0167 on the first frame, then faster, and it is
                            // capped at 1.
                            screenEdgeMovementSpeedDumper +=
                                ClampedUnscaledDeltaTime * (screenEdgeMovementSpeedDumper * 0.9f + 0.1f) *
                                5;

                            if (screenEdgeMovementSpeedDumper > 1)
                                screenEdgeMovementSpeedDumper = 1;
                        }

                        // Make sure movement speed is equal in each direction
                        dir *= MoveSpeedMultiply;
                        // Edge speed uses its own zoom-dependent range and is scaled by the
                        // damper, unlike keyboard movement.
                        dir *= Mathf.Lerp(minScreenEdgeMovementSpeed, maxScreenEdgeMovementSpeed, zoomPos);
                        dir *= screenEdgeMovementSpeedDumper;

                        dir *= ClampedUnscaledDeltaTime;

                        //     rotate around the y axis (from Space.World to Space.Self)
                        dir *= _SpeedUpValueMultiplicator;

                        // Same ground-plane conversion and magnitude smoothing as keyboard
                        // movement, using LastEdgeMoveVector.
                        dir = Quaternion.Euler(new Vector3(0, targetTransform.eulerAngles.y, 0)) * dir;
                        dir = targetTransform.InverseTransformDirection(dir);

                        var newMagnitude =
                            Mathf.Lerp(LastEdgeMoveVector.magnitude, dir.magnitude,
                                SmoothMoveFactor * Time.unscaledDeltaTime);

                        dir = dir.normalized * newMagnitude;

                        LastEdgeMoveVector = dir;

                        wasScreenEdgeInput = true;

                        // and translate 
                        targetTransform.Translate(dir, Space.Self);

                        ResetTarget();

                        wasScrollByASD = true;
                    }
                }
                else
                {
                    // Leaving the edge strips re-arms edge scrolling.
                    canScreenEdgeInput = true;

                    // When the cursor was outside the view on this frame or the last, the damper
                    // drops to 0 so scrolling starts slowly if the cursor entered across an edge.
                    // A cursor already inside gets full edge speed at once.
                    if (!WasCursorInViewArea || !IsCursorInViewArea())
                    {
                        screenEdgeMovementSpeedDumper = 0;
                    }
                    else
                    {
                        screenEdgeMovementSpeedDumper = 1;
                    }
                }
            }

            // Clearing the edge history makes the next edge scroll smooth up from zero.
            if (!wasScreenEdgeInput)
            {
                LastEdgeMoveVector = Vector3.zero;
            }

            // The mouse-move flag turns on only when movement happened with the pan input held,
            // and turns off only when nothing moved and the pan input is released. Any other case
            // leaves it unchanged.
            if (wasScrollByASD)
            {
                if (panningKey)
                {
                    _DuringMouseMove = true;
                }
            }
            else
            {
                if (!panningKey)
                    _DuringMouseMove = false;
            }
        }

        private const int NeighborOffsetsCount = 9;

        private float Ddx;
        private float Ddz;

        /// <summary>
        /// Offsets of the 3 by 3 tile block in row order. Index 4 is the centre.
        /// </summary>
        private static readonly (int, int)[] NeighborOffsets = new (int, int)[]
    {
        (-1,  1), // Top-left
        ( 0,  1), // Top
        ( 1,  1), // Top-right
        (-1,  0), // Left
        ( 0,  0), // Center
        ( 1,  0), // Right
        (-1, -1), // Bottom-left
        ( 0, -1), // Bottom
        ( 1, -1)  // Bottom-right
    };
        private float[] NeighborWeights = new float[9];

        //     ZOOM
        //     Scroll Wheel
        void HeightCalculation(bool withoutSmoothTransition = false)
        {
            // Heights and zoom are frozen while input is in UI movement mode.
            if (InputManager.IsInUIMovementMode)
                return;

            var controller = TerrainGrid.PCTerrainGridController.Instance;
            var isTerrainGridControllerExists = controller != null;

            // Pivot height is the smoothed ground plus one tile of height. Without a terrain grid
            // controller, 5 units per tile is assumed.
            var groundLevel = GroundHeightPosition() + 1f * (isTerrainGridControllerExists ? controller.TerrainGridManager.UnitsPerTile : 5);
            
            // Floor for the pivot, at shallow water level plus 1.4 tiles (7 units for 5-unit tiles
            // and water at 0).
            var minCameraLevel = (isTerrainGridControllerExists ? controller.WaterManager.ShallowWaterLevel : 0)
                                 + 1.4f * (isTerrainGridControllerExists ? controller.TerrainGridManager.UnitsPerTile : 5);

            // Above the floor, the pivot sinks towards it as zoom rises. With ground 25, floor 7
            // and zoomPos 0.5 it aims for 16, and at zoomPos 1 it sits on the floor.
            if (groundLevel < minCameraLevel)
                groundLevel = minCameraLevel;
            else
                groundLevel = Mathf.Lerp(groundLevel, minCameraLevel, zoomPos);

            var position = targetTransform.position;
            var newPosition = new Vector3(position.x, groundLevel, position.z);
            if (withoutSmoothTransition)
            {
                targetTransform.position = position = newPosition;
            }
            else
            {
                // Eases the pivot height with t = delta * 20, up to about 0.67 at the 1/30 s
                // clamp.
                targetTransform.position = position = Vector3.Lerp(position, newPosition, ClampedUnscaledDeltaTime * 20f);
            }

            // Snapshot used after the input block to detect whether any zoom input arrived this
            // frame.
            var del = targetZoomPos;
            
            if (useScrollwheelZooming && IsCursorInViewArea())
            {
                // Any object in ZoomLockedSources blocks wheel zoom. Keyboard and gamepad zoom
                // below are not affected.
                if (ZoomLockedSources.Count <= 0)
                {
                    // With ControlLockZoom set, holding either Ctrl key suppresses wheel zoom.
                    if (!ControlLockZoom || !(InputManager.IsLeftControl || InputManager.IsRightControl))
                    {
                        // Wheel sensitivity is halved at zoomPos 0. For example, scroll 0.1, delta
                        // 1/30, sensitivity -5 and zoomPos 1 give -0.0167.
                        targetZoomPos +=
                            ScrollWheel * ClampedUnscaledDeltaTime *
                            Mathf.Lerp(scrollWheelZoomingSensitivity * 0.5f, scrollWheelZoomingSensitivity, zoomPos) *
                            ZoomSpeedMultiply;
                    }
                }
            }

            // A joystick uses gamepad sensitivity whether or not keyboard zooming is enabled.
            if (InputManager.IsJoystick)
            {
                targetZoomPos += InputManager.ZoomCamera * ClampedUnscaledDeltaTime * gamepadZoomingSensitivity *
                                 ZoomSpeedMultiply;
            }
            else if (useKeyboardZooming)
            {
                targetZoomPos += InputManager.ZoomCamera * ClampedUnscaledDeltaTime * keyboardZoomingSensitivity *
                                 ZoomSpeedMultiply;
            }

            // Any manual zoom input cancels the automatic zoom to 0.4 that FollowTarget applies on
            // arrival.
            if (del != targetZoomPos)
            {
                canSetZoomToTarget = false;
            }

            targetZoomPos = Mathf.Clamp01(targetZoomPos);
            if (withoutSmoothTransition)
            {
                zoomPos = zoomPos = targetZoomPos;
            }
            else
            {
                // Eases the displayed zoom towards the target and snaps once within 0.0001, so it
                // never creeps forever.
                zoomPos = Mathf.Lerp(zoomPos, targetZoomPos, ClampedUnscaledDeltaTime * zoomDampening * ZoomSpeedMultiply);

                if (Math.Abs(zoomPos - targetZoomPos) <= 0.0001f)
                {
                    zoomPos = targetZoomPos;
                }
            }
            // Vertical step size for the camera lift: 0.1 units for 5-unit tiles.
            var zoomIntervalStep = 0.02f * (isTerrainGridControllerExists ? controller.TerrainGridManager.UnitsPerTile : 5);
            
            //             POSITION
            var totalCameraDistance = minZoom + (maxZoom - minZoom) * zoomPos;
            // zoomPos=0; totalCameraDistance=10(min)
            // zoomPos=1; totalCameraDistance=15(max)

            ThisTransform.localPosition = new Vector3(0, 0, -totalCameraDistance);

            // Ground height under the camera, sampled without clearing SmoothedPositions, which
            // GroundHeightPosition filled earlier this call.
            var groundHeightPos = GroundHeightUnderCamera();
            var obstacleHeightPos = ObstacleHeightUnderCamera();
            if (obstacleHeightPos > groundHeightPos)
                groundHeightPos = obstacleHeightPos;

            var oldPos = ThisTransform.position;
            var destPos = oldPos;
            // Keeps the proposed camera height between one step above the ground and maxZoom +
            // minTargetHeight above it.
            if (oldPos.y < groundHeightPos + zoomIntervalStep)
            {
                destPos.y = groundHeightPos + zoomIntervalStep;
            }
            else if (oldPos.y > groundHeightPos + maxZoom + minTargetHeight)
            {
                destPos.y = groundHeightPos + maxZoom + minTargetHeight;
            }
            // Rays are cast from the pivot towards the proposed camera position.
            var rayStartPoint = targetTransform.position;
            // ITS TARGET POINT WHICH IS GROUND PANEL BUT SEARCHING FOR CLOSEST POINT, LIKE WIEW FROM TOP IN BLENDER
            var targetPoint = Vector3.zero;
            
            var closestPoint1 = default(Vector3);
            var closestPoint2 = default(Vector3);

            var closestPointOnCameraLook = default(Vector3);
            var closestPointOnCameraVector = default(Vector3);
            
            var mask = groundMask.value;
            var previousTargetPointWasExistedFlag = false;
            var forwardDirection = ThisTransform.forward;
            {
                // Ray length is the camera distance times √2, so 15 units of distance give about
                // 21.2.
                var cameraRayDistance = totalCameraDistance * 1.41421356237f;
                {
                    var cameraThreshold = cameraRayDistance * cameraRayDistance;
                    {
                        var groundPanelvsActiveCameraPosDifferenceFlag = false;
                        
                        {
                            {
                                {
                                    // Each pass where the ray hits ground without being rejected
                                    // lifts the camera by order * step, with order falling from
                                    // maxZoom * 10. With maxZoom 15 and step 0.1 the first lift is
                                    // 15 units, then 14.9, and so on.
                                    for (var order = Mathf.CeilToInt(maxZoom * 10); order >= 0; order--)
                                    {
                                        var cameraRayDirection = destPos - rayStartPoint;
                                        var directionNormalized = cameraRayDirection.normalized;
                                        var ray = new Ray(rayStartPoint, directionNormalized);
                                        RaycastHit hit;
                                        var skipToNextRayCast = false;
                                        // A miss on the ground mask means the line from pivot to
                                        // camera is clear.
                                        if (Physics.Raycast(ray, out hit, cameraRayDistance, mask))
                                        {
                                            targetPoint = hit.point;
                                            previousTargetPointWasExistedFlag = true;

                                            // Ground panel position system cameraboard plane, dont have to be equals 
                                            // to camera position board
                                            Math3d.ClosestPointsOnTwoLines(ref closestPoint1, ref closestPoint2,
                                                rayStartPoint, directionNormalized, destPos, forwardDirection);

                                            // A hit is rejected when the closest point on the
                                            // camera's forward line lies beyond the ray length
                                            // from the pivot, or when the hit is farther from the
                                            // camera than the pivot is.
                                            if ((rayStartPoint - closestPoint2).sqrMagnitude > cameraThreshold ||
                                                (targetPoint - destPos).sqrMagnitude >
                                                (rayStartPoint - destPos).sqrMagnitude)
                                            {
                                                skipToNextRayCast = true;
                                            }
                                        }
                                        else
                                        {
                                            skipToNextRayCast = true;
                                        }
                                        
                                        if (skipToNextRayCast)
                                        {
                                            // Without any earlier accepted hit the proposed
                                            // position is kept unchanged.
                                            if (!previousTargetPointWasExistedFlag)
                                            {
                                                break;
                                            }

                                            // After at least one lift, the camera is moved to the
                                            // point on its forward line that lies closest to the
                                            // current ray.
                                            Math3d.ClosestPointsOnTwoLines(ref closestPointOnCameraLook, ref closestPointOnCameraVector,
                                                rayStartPoint, directionNormalized, destPos, forwardDirection);
                                            destPos = closestPointOnCameraVector;
                                            break;
                                        }

                                        destPos.y += order * zoomIntervalStep;
                                    }
                                }
                            }

                            var camHeightSpeedMultiplier = 50f;

                            {
                                // targetSmoothFixPos is the desired camera height, and
                                // smoothFixPos is the eased height carried between frames.
                                targetSmoothFixPos = destPos.y;

                                // Both heights are floored at minCameraHeight above the ground,
                                // and hitting the floor switches to eased movement.
                                if (targetSmoothFixPos < groundHeightPos + minCameraHeight)
                                {
                                    targetSmoothFixPos = groundHeightPos + minCameraHeight;
                                    groundPanelvsActiveCameraPosDifferenceFlag = true;
                                }

                                if (smoothFixPos < groundHeightPos + minCameraHeight)
                                {
                                    smoothFixPos = groundHeightPos + minCameraHeight;
                                    groundPanelvsActiveCameraPosDifferenceFlag = true;
                                }
                                else if (smoothFixPos > targetSmoothFixPos
                                         && oldPos.y < targetSmoothFixPos)
                                {
                                    groundPanelvsActiveCameraPosDifferenceFlag = true;
                                }

                                // Easing is used only when a floor applied or the eased height is
                                // above the target while the camera is below it. Otherwise the
                                // camera jumps to the computed height and the eased value follows.
                                if (groundPanelvsActiveCameraPosDifferenceFlag)
                                {
                                    if (withoutSmoothTransition)
                                    {
                                        smoothFixPos = targetSmoothFixPos;
                                    }
                                    else
                                    {
                                        // t = delta * 50 clamped to 1, so it is about 0.83 at 60
                                        // fps and snaps fully at the 1/30 s clamp.
                                        smoothFixPos = Mathf.Lerp(smoothFixPos, targetSmoothFixPos,
                                            Mathf.Clamp(ClampedUnscaledDeltaTime * camHeightSpeedMultiplier, 0f, 1f));
                                    }

                                    ThisTransform.position = oldPos = new Vector3(oldPos.x, smoothFixPos, oldPos.z);
                                }
                                else
                                {
                                    ThisTransform.position = oldPos = new Vector3(oldPos.x, destPos.y, oldPos.z);
                                    smoothFixPos = destPos.y;
                                }
                            }

                            // Aims the camera at the pivot, and looks straight down when the two
                            // coincide.
                            var lookVec = rayStartPoint - oldPos;
                            {
                                if (lookVec.IsZero())
                                {
                                    ThisTransform.forward = new Vector3(0, -1, 0);
                                }
                                else
                                    ThisTransform.forward = lookVec;
                            }

                            // Runs after the camera pose is final so movement and screen-size
                            // checks use this frame's result.
                            UpdateLastData();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies to CameraTarget rather than the internal pivot. A zero vector means straight
        /// down.
        /// </summary>
        public void SetForwardLookVector(Vector3 lookVec)
        {
            if (lookVec.IsZero())
            {
                CameraTarget.forward = new Vector3(0, -1, 0);
            }
            else
            {
                CameraTarget.forward = lookVec;
            }
        }

        /// <summary>
        /// Compares the camera pose with the last stored one, then stores the new pose and screen
        /// size for other code to read.
        /// </summary>
        void UpdateLastData()
        {
            Vector3 pos = ThisTransform.position;
            Quaternion rot = ThisTransform.rotation;

            WasSomeMovements = !LastPosition.Equals(pos) || !LastRotation.Equals(rot);


            if (WasSomeMovements)
            {
                var move = pos - LastPosition;
                // Forward movement means moving more than 0.01 units within about 53 degrees of
                // the previous forward direction (dot product above 0.6).
                WasForwardMovement = move.magnitude > 0.01f && Vector3.Dot(move.normalized, LastForward) > 0.6f;
            }
            else
                WasForwardMovement = false;

            LastPosition = pos;
            LastLocalPosition = ThisTransform.localPosition;
            LastForward = ThisTransform.forward;
            LastRotation = ThisTransform.rotation;

            // On the first call the stored size is (0, 0), so the event fires if anything has
            // subscribed by then.
            if (LastScreenSize.x != Screen.width || LastScreenSize.y != Screen.height)
            {
                ScreenResolutionChanged?.Invoke();
            }

            LastScreenSize.x = Screen.width;
            LastScreenSize.y = Screen.height;

            LastHalfScreenSize.x = Screen.width * 0.5f;
            LastHalfScreenSize.y = Screen.height * 0.5f;
        }

        // Position
        [HideInInspector] public Vector3 LastPosition;
        /// <summary>
        /// Snapshot of the camera pose taken at the end of each height calculation.
        /// </summary>
        [HideInInspector] public Vector3 LastLocalPosition;
        [HideInInspector] public Vector3 LastForward;
        
        // Rotation
        [HideInInspector] public Quaternion LastRotation;

        [HideInInspector] public Vector2 LastScreenSize;
        /// <summary>
        /// Half the screen size, stored for other code.
        /// </summary>
        [HideInInspector] public Vector2 LastHalfScreenSize;

        /// <summary>
        /// True only when mouse rotation is both allowed here and active in the input manager.
        /// </summary>
        public bool IsMouseRotation => useMouseRotation && InputManager.IsMouseRotation;

        //     ROTATE
        void Rotation()
        {
            // Rotates the pivot: yaw around world up, and pitch clamped between 18 and 85 degrees
            // with roll forced to 0.
            var wasMouseRotation = false;

            Vector2 rotation = Vector2.zero;
            rotation.y += RotationYValue;
            rotation.x += RotationXValue;

            // The speed-up multiplier scales the rotation before the zero test, so a multiplier of
            // 0 would also cancel rotation.
            rotation *= RotationSpeedMultiply;
            if (rotation.IsNotZero())
            {
                wasMouseRotation = true;
                // Degrees per frame = input * delta * RotationSpeed. For example, key direction 1,
                // 1/60 s and keyboard speed 300 turn the pivot 5 degrees.
                targetTransform.Rotate(Vector3.up,
                    rotation.y * ClampedUnscaledDeltaTime * RotationSpeed, Space.World);

                var maxAngle = 85f;
                var minAngle = 18f;

                // restricting the angle on x-axe
                var angle = targetTransform.localRotation.eulerAngles;
                // The X euler angle is read in 0..360, and the clamp keeps pitch within 18..85.
                angle.x = Mathf.Clamp(angle.x - rotation.x * ClampedUnscaledDeltaTime * RotationSpeed, minAngle, maxAngle);
                angle.z = 0;

                targetTransform.localRotation = Quaternion.Euler(angle);
            }

            if (wasMouseRotation)
            {
                // Rotation disarms edge scrolling until the cursor leaves the edge strips.
                canScreenEdgeInput = false;

                if (IsMouseRotation)
                    _DuringMouseRotation = true;
            }
            else
            {
                rotatePivotPosition.y = -666;
                
                if (!IsMouseRotation)
                    _DuringMouseRotation = false;
            }
        }

        /// <summary>
        /// Horizontal pivot-to-target distance taken when a target is set. FollowTarget multiplies
        /// its speed by it.
        /// </summary>
        float newFollowDistance;
        bool _DuringMouseMove;

        bool _DuringMouseRotation;
        public bool IsDuringMouseMove => _DuringMouseMove;
        public bool IsDuringMouseRotation => _DuringMouseRotation;


        Quaternion cameraRotation;
        /// <summary>
        /// Zoom is kept in 0..1, where 0 means minZoom distance and 1 means maxZoom.
        /// </summary>
        float zoomPos;
        /// <summary>
        /// Allows the single automatic zoom to 0.4 on arrival at a followed target. It is cleared
        /// by manual zoom input or once applied.
        /// </summary>
        bool canSetZoomToTarget;

        float targetZoomPos;
        /// <summary>
        /// Zoom target saved by SetTargetZoomPosition and restored by RestorePreviousZoomPosition.
        /// </summary>
        float cachedTargetZoomPos;

        float targetSmoothFixPos;
        float smoothFixPos;

        /// <summary>
        /// While non-null, CameraUpdate calls FollowTarget each frame. ResetTarget clears it.
        /// </summary>
        public Transform targetFollow;
        public Vector3 targetOffset;
        /// <summary>
        /// Marks a target that ResetTarget(true) is allowed to keep.
        /// </summary>
        private bool targetFollowIsComebackView;

        /// <summary>
        /// Read in HeightCalculation, where it lets Ctrl suppress scroll-wheel zoom.
        /// </summary>
        public bool ControlLockZoom
        {
            get { return _ControlLockZoom;}
            set
            {
                _ControlLockZoom = value;
            }
        } 
        
        private bool _ControlLockZoom;

        /// <summary>
        /// Multiplies all distance-based speeds, heights, zoom distances and limits. It is
        /// cumulative, so two calls with 2 scale by 4.
        /// </summary>
        public void ScaleWorldSizeParameters(float scaleMultiplier)
        {
            _minZoomkeyboardMovementSpeed *= scaleMultiplier;
            _maxZoomkeyboardMovementSpeed *= scaleMultiplier;

            _MinZoomGamepadMovementSpeed *= scaleMultiplier;
            _MaxZoomGamepadMovementSpeed *= scaleMultiplier;

            minScreenEdgeMovementSpeed *= scaleMultiplier;
            maxScreenEdgeMovementSpeed *= scaleMultiplier;

            followingSpeed *= scaleMultiplier;

            minZoomPanningSpeed *= scaleMultiplier;
            maxZoomPanningSpeed *= scaleMultiplier;

            minTargetHeight *= scaleMultiplier;
            minCameraHeight *= scaleMultiplier;

            maxZoom *= scaleMultiplier;
            minZoom *= scaleMultiplier;

            // Keeps the ±1 inset. For example, limitMinX -499 scaled by 2 becomes (-500) * 2 + 1 =
            // -999.
            limitMinX = (limitMinX - 1) * scaleMultiplier + 1;
            limitMinY = (limitMinY - 1) * scaleMultiplier + 1;
            limitMaxX = (limitMaxX + 1) * scaleMultiplier - 1;
            limitMaxY = (limitMaxY + 1) * scaleMultiplier - 1;
        }

        /// <summary>
        /// Starts following a transform from the pivot's current position. With
        /// targetFocusInputLock, manual move and rotation stay blocked until the target is reached,
        /// and with canBeOverwrite false later calls are ignored until ResetTarget.
        /// </summary>
        public void SetTarget(Transform target, bool targetFocusInputLock = false, bool isComebackView = false, bool canBeOverwrite = true)
        {
            // No retargeting while a focus lock is active.
            if (TargetFocusInputLock)
                return;
            
            if (targetFollow == target || TargetCanBeOverwrite == false)
                return;

            targetFollow = target;
            targetFollowIsComebackView = isComebackView;
            TargetCanBeOverwrite = canBeOverwrite;
            if (targetFollow)
            {
                TargetFocusInputLock = targetFocusInputLock;
                // Only the horizontal distance is used, because following never changes the pivot
                // height.
                newFollowDistance =
                    new Vector3(targetTransform.position.x - targetFollow.transform.position.x, 0, targetTransform.position.z - targetFollow.transform.position.z).magnitude;

                // Kept positive so FollowTarget's distance > 0 check passes even when the pivot
                // already sits over the target.
                newFollowDistance = Mathf.Max(0.0001f, newFollowDistance);
                canSetZoomToTarget = true;
            }
            // Raised for every accepted call, including one with a null target.
            EventNewTarget?.Invoke(targetFocusInputLock);
        }

        /// <summary>
        /// Stops following, unless asked to keep a comeback-view target. Focus lock and overwrite
        /// protection are always cleared, even when nothing was being followed.
        /// </summary>
        public void ResetTarget(bool ignoreIfTargetFollowIsComebackView = false)
        {
            if (targetFollow)
            {
                if (ignoreIfTargetFollowIsComebackView && targetFollowIsComebackView)
                   return; 
                
                targetFollow = null;
                targetFollowIsComebackView = false;
                EventNewTarget?.Invoke(false);
            }

            TargetFocusInputLock = false;
            TargetCanBeOverwrite = true;
        }

        /// <summary>
        /// Set by SetTarget and cleared on arrival in FollowTarget or by ResetTarget. While set,
        /// Move and Rotation are skipped.
        /// </summary>
        private bool TargetFocusInputLock;

        /// <summary>
        /// LimitPosition does nothing until this is set to true.
        /// </summary>
        public bool CanUpdateLimits;

        public Action<bool> EventNewTarget;

        public Action<float> EventLODBiasChanged;

        /// <summary>
        /// Moves the pivot horizontally towards the target plus targetOffset at followingSpeed *
        /// initial distance per second, so arrival takes about 1 / followingSpeed seconds at any
        /// distance. For example, followingSpeed 5 arrives in about 0.2 s.
        /// </summary>
        void FollowTarget()
        {
            if (newFollowDistance > 0)
            {
                var focusTargetPosition = new Vector3(targetFollow.position.x, targetTransform.position.y, targetFollow.position.z) + targetOffset;
                var transform = targetTransform;
                // Measured before this frame's step, so the arrival actions below run on the frame
                // after the pivot reaches the target.
                var canSetUnlockInputs = transform.position.IsAlmostEqual(focusTargetPosition);
                transform.position = Vector3.MoveTowards(transform.position, focusTargetPosition, ClampedUnscaledDeltaTime * followingSpeed * newFollowDistance);
                
                // Applied on the frame the step lands on the target: if zoomed out beyond 0.4, the
                // zoom target is pulled in to 0.4 once.
                if (canSetZoomToTarget && !canSetUnlockInputs && 
                    transform.position.IsAlmostEqual(focusTargetPosition) 
                    && zoomPos > 0.4f)
                {
                    targetZoomPos = 0.4f;
                    canSetZoomToTarget = false;
                }

                // While the pivot starts a frame at the target, the terrain grid manager, when one
                // was injected, is notified and the input lock is released. This repeats every
                // frame while following continues.
                if (canSetUnlockInputs)
                {
                    if (TerrainGridManager != null)
                    {        
                        TerrainGridManager.GetState().NotifyCameraFocusReached();
                    }

                    TargetFocusInputLock = false;
                }
            }
        }

        [Inject(Optional = true)] PC.TerrainGrid.PCTerrainGridManager TerrainGridManager;
        
        /// <summary>
        /// Clamps only the pivot's local X and Z, and only when both limitMap and CanUpdateLimits
        /// are true.
        /// </summary>
        void LimitPosition()
        {
            if (!limitMap || !CanUpdateLimits)
                return;
//     limits based on terrain size only, doesnt account for camera bounds
            targetTransform.localPosition = new Vector3(Mathf.Clamp(targetTransform.localPosition.x, limitMinX, limitMaxX), targetTransform.localPosition.y,
                Mathf.Clamp(targetTransform.localPosition.z, limitMinY, limitMaxY));
        }


        /// <summary>
        /// Casts straight down from y = 10000 at the pivot's X and Z and returns the distance from
        /// the hit to the pivot, or 0 on a miss.
        /// </summary>
        private float DistanceToGround()
        {
            var ray = new Ray(new Vector3(targetTransform.position.x, 10000, targetTransform.position.z), new Vector3(0, -1, 0));

            RaycastHit hit;
            if (Physics.Raycast(ray, out hit, 100000, groundMask.value))
                return (hit.point - targetTransform.position).magnitude;
            return 0;
        }

        float GroundHeightPosition()
        {
            // Clearing the list makes this the first sample of the call, so the sampled tile
            // positions are recorded.
            SmoothedPositions.Clear();
            return CalculateSmoothTileHeightAtPosition(targetTransform.position);
        }

        /// <summary>
        /// Does not clear SmoothedPositions, so after GroundHeightPosition it leaves the recorded
        /// positions alone.
        /// </summary>
        float GroundHeightUnderCamera()
        {
            return CalculateSmoothTileHeightAtPosition(ThisTransform.position);
        }

        /// <summary>
        /// World positions and clamped heights of the tiles sampled for the pivot in the latest
        /// HeightCalculation.
        /// </summary>
        private List<Vector3> SmoothedPositions = new List<Vector3>();
        void OnDestroy()
        {
            EventNewTarget = null;
            EventLODBiasChanged = null;
        }
        
        /// <summary>
        /// Returns a ground height at pos that blends the tallest nearby tile with a
        /// distance-weighted average of a 13 by 13 tile block. PCTerrainGridController.Instance is
        /// used here without a null check, so it must exist.
        /// </summary>
        float CalculateSmoothTileHeightAtPosition(Vector3 pos)
        {
            var isFirstTime = SmoothedPositions.IsNullOrEmpty();
            var unitsPerTile = TerrainGrid.PCTerrainGridController.Instance.TerrainGridManager.UnitsPerTile;
            
            // Shifts by half a tile so the fractional part measures position inside a tile from
            // its edge.
            var frameBoundPointsShift = .5f * unitsPerTile;
            var distortedTargetX = pos.x + frameBoundPointsShift;
            var distortedTargetZ = pos.z + frameBoundPointsShift;
            var tileXDistortion = distortedTargetX / unitsPerTile;
            var tileZDistortion = distortedTargetZ / unitsPerTile;
            // Gives the offset from the tile centre in -0.5..0.5. For example, with 5-unit tiles
            // and x = 12: (12 + 2.5) / 5 = 2.9, fractional 0.9, minus 0.5 gives 0.4.
            var deviationX = tileXDistortion % 1;
            var deviationZ = tileZDistortion % 1;
            deviationX = Mathf.Abs(deviationX);
            deviationZ = Mathf.Abs(deviationZ);
            deviationX -= .5f;
            deviationZ -= .5f;

            // Neighbor offsets for the 3x3 grid, including center
            for (int i = 0; i < 9; i++)
            {
                // Fills NeighborWeights for the 3 by 3 offsets from the deviation towards each
                // side.
                var offset = NeighborOffsets[i];

                if (i == 4) // Center tile
                {
                    NeighborWeights[i] = .5f + Mathf.Min(Mathf.Abs(deviationX), Mathf.Abs(deviationZ));
                }

                NeighborWeights[i] =
                    Mathf.Max(
                        .5f - Mathf.Clamp(deviationX * offset.Item1, 0f, .5f),
                        .5f - Mathf.Clamp(deviationZ * offset.Item2, 0f, .5f));
            }

            // The deviations are stored only for the first sample after SmoothedPositions is
            // cleared.
            if (isFirstTime)
            {
                Ddx = deviationX;
                Ddz = deviationZ;
            }

            

            // Tile heights below shallow water plus 1.4 tiles are raised to that level, so water
            // areas count as flat ground.
            var minWaterLevel = (TerrainGrid.PCTerrainGridController.Instance ? TerrainGrid.PCTerrainGridController.Instance.WaterManager.ShallowWaterLevel : 0)
                           + 1.4f * (TerrainGrid.PCTerrainGridController.Instance
                               ? TerrainGrid.PCTerrainGridController.Instance.TerrainGridManager.UnitsPerTile
                               : 5);
            // Offsets from -6 to 6 on each axis sample 169 tiles.
            const int neighborhoodDims = 6;
            
            var totalGroundHeight = 0f;
            var highestPoint = 0f;
            var highestPointWeight = 0f;
            // Half a tile diagonal, about 3.54 for 5-unit tiles. Tiles closer than this get full
            // weight.
            var interval = .5f * Mathf.Sqrt(2) * unitsPerTile;
            // Weight reaches 0 at this distance beyond the interval, so for 5-unit tiles weight is
            // 0 at 30 units. A tile at 16.77 units gets (16.77 - 3.54) / 26.46 = 0.5.
            var maxDistance = (neighborhoodDims * unitsPerTile) - interval;
            
            var iterateStep = 1 / maxDistance;
            var totalWeight = 0f; 

            // Iterate over a block of tiles around the current position
            for (int xOffset = -neighborhoodDims; xOffset <= neighborhoodDims; xOffset++)
            {
                for (int zOffset = -neighborhoodDims; zOffset <= neighborhoodDims; zOffset++)
                {
                    // Compute the neighboring tile's world position
                    var neighborPos = pos;
                    neighborPos.x += (xOffset * unitsPerTile);
                    neighborPos.z += (zOffset * unitsPerTile);

                    // Find the tile at the given position
                    var tile = TerrainGrid.PCTerrainGridController.Instance.GetTileAtPos(neighborPos);
                    // Positions with no tile are skipped and add no weight.
                    if (tile != null)
                    {
                        // Use the tile center as the logical position
                        var tileCenter = tile.CenterPosition;
                        var sampledHeight = 0f;
                        sampledHeight = tileCenter.y;

                        if (sampledHeight < minWaterLevel)
                        {
                            sampledHeight = minWaterLevel;
                        }

                        // Only the first sample per clear records tile positions.
                        if (isFirstTime)
                        {
                            SmoothedPositions.Add(new Vector3(neighborPos.x, sampledHeight, neighborPos.z));
                        }

                        // Calculate the distance-based weight for smoothing
                        
                        var distanceFromTarget = Vector2.Distance(new Vector2(tileCenter.x, tileCenter.z), new Vector2(pos.x, pos.z));
                        
                        // weightByDistance rises from 0 near the centre to 1 at the edge of the
                        // block, and the height weight is its complement.
                        var weightByDistance = Mathf.Clamp01((distanceFromTarget - interval) * iterateStep);
                        var weight = 1 - weightByDistance;
                        var summingElementOfWeightedHeight = sampledHeight * weight;
                        
                        // Tracks the largest weighted height and how far away it is. A tall tile
                        // nearby dominates more than a tall tile far away.
                        if (highestPoint < summingElementOfWeightedHeight)
                        {
                            highestPoint = summingElementOfWeightedHeight;
                            highestPointWeight = weightByDistance;
                        }

                        totalGroundHeight += summingElementOfWeightedHeight;
                        totalWeight += weight;
                    }
                }
            }
            var tileHeight = 0f;
            // If no tiles were found the height is 0, which the floor below then raises.
            if (totalWeight > 0)
            {
                var avarageTileHeight = totalGroundHeight / totalWeight;
                
                // SmoothStep moves from the highest value (when it is near) towards the average
                // (when it is far), so nearby peaks lift the camera and distant ones only shift
                // the average.
                tileHeight = Mathf.SmoothStep(highestPoint, avarageTileHeight, highestPointWeight);
            }
            else
            {
                tileHeight = 0;
            }

            // Every result is at least AvarageSmoothedTileHeight.
            if (tileHeight < AvarageSmoothedTileHeight)
            {
                tileHeight = AvarageSmoothedTileHeight;
            }
            return tileHeight;
        }

        float ObstacleHeightUnderCamera()
        {
            return 0f;
        }
    
        //     Returns the position of the pointer 
        public Vector3 CursorGroundPos()
        {
            // Returns Vector3.zero when there is no camera or the ray misses the ground mask. A
            // miss does not update the cache, so another call in the same frame casts again.
            if (ThisCamera)
            {
                // Calls in the same frame reuse the first successful hit.
                if (Time.frameCount == LastCursorGroundPosFromFrame)
                {
                    return LastCursorGroundPos;
                }

                RaycastHit hit;
                if (Physics.Raycast(ThisCamera.ScreenPointToRay(ConfinedMousePosition), out hit,100000, groundMask.value))
                {
                    LastCursorGroundPos
                        = hit.point;

                    // On near-vertical surfaces the point is pushed 0.1 units out along the
                    // normal, away from the wall.
                    if (hit.normal.y.IsAlmostEqual(0))
                    {
                        LastCursorGroundPos += hit.normal * 0.1f;
                    }

                    LastCursorGroundPosFromFrame = Time.frameCount;
                    return LastCursorGroundPos;
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Saves the previous target for RestorePreviousZoomPosition, so a second call overwrites
        /// the first saved value. Without animation, zoom snaps and heights are recomputed at once
        /// without easing.
        /// </summary>
        public void SetTargetZoomPosition(float newPosition, bool withoutAnimation = false)
        {
            cachedTargetZoomPos = targetZoomPos;
            targetZoomPos = newPosition;

            if (withoutAnimation)
            {
                zoomPos = targetZoomPos;
                HeightCalculation(true);
            }
        }

        /// <summary>
        /// Rotates the pivot over 6 seconds with DOTween to pitch 18 and yaw -45, or yaw 50 when
        /// any loaded terrain section's source asset has the ID checked below, and schedules the
        /// follow-up calls.
        /// </summary>
        public void SetAnimationRotation()
        {
            var targetYRotation = -45f;
            
            // Scans every section controller of every terrain section, and a single match is
            // enough to switch the yaw.
            foreach (var sectionData in LevelGeneratorManager.LevelGeneratorLoader.TerrainSections)
            {
                foreach (var sectionController in sectionData.TerrainGridSectionControllers)
                {
                    if (sectionController != null)
                    {
                        if (sectionController.SourceMapSquareAsset)
                        {
                            if (sectionController.SourceMapSquareAsset.Data.ID == "Chunk_S_2x1_A_Short_Alt2")
                            {
                                targetYRotation = 50;
                            }
                        }
                    }
                }
            }
            var targetLocalRot = new Vector3(18, targetYRotation, targetTransform.localRotation.z);
            targetTransform.DORotate(targetLocalRot, 6);
            
            // Called by name through Invoke, so renaming either method silently stops the call.
            // Input is restored at 6 s, and the zoom to 0.15 starts half a second later.
            Invoke("OnIntroRotationAnimationComplete", 6.5f);
            Invoke("RestoreBeforeIntroCameraSettings", 6f);
        }
        
        /// <summary>
        /// Starts an eased zoom to 0.15 once the intro rotation has finished.
        /// </summary>
        public void OnIntroRotationAnimationComplete()
        {
            SetTargetZoomPosition(.15f, false);
        }

        /// <summary>
        /// Turns every camera input back on and releases the control lock.
        /// </summary>
        public void RestoreBeforeIntroCameraSettings()
        {
            LockCameraControll = false;
            useScreenEdgeInput = true;
            useKeyboardInput = true;
            useKeyboardRotation = true;
            useMouseRotation = true;
            useScrollwheelZooming = true;
            useKeyboardZooming = true;
            usePanning = true;
        }

        /// <summary>
        /// Returns to the zoom target saved by the latest SetTargetZoomPosition call, with or
        /// without easing.
        /// </summary>
        public void RestorePreviousZoomPosition(bool withoutAnimation = false)
        {
            targetZoomPos = cachedTargetZoomPos;

            if (withoutAnimation)
            {
                zoomPos = targetZoomPos;
                HeightCalculation(true);
            }
        }

        /// <summary>
        /// Only raises EventLODBiasChanged. The stored preference read by GetLODBias is not changed
        /// here.
        /// </summary>
        public void SetLODBias(float bias)
        {
            EventLODBiasChanged?.Invoke(bias);
        }

        /// <summary>
        /// Reads the value stored under PCUserPrefsKeys.VideoGroupObjectsDrawDistance through
        /// VMUserPrefsManager.
        /// </summary>
        public float GetLODBias()
        {
            return IXRANEX.VMUserPrefsManager.GetValue(IXRANEX.PCUserPrefsKeys.VideoGroupObjectsDrawDistance);
        }
    }
}
