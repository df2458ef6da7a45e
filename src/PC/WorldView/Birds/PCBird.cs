/*
 * Drives one bird through a repeating cycle of circling, descending onto a sitting place,
 * standing, and ascending back into a circle, using coroutines and DOTween paths that move the
 * BirdVisuals child. Initialize must run first: it hooks up the scarecrow detector and starts the
 * bird already raised and circling. Each state starts the next one when it ends. Circling waits
 * until the initial tile is out of fog of war and the sphere caster finds a place. Descending
 * lands, or falls back to ascending if scared or if the place goes away. Standing lasts a random
 * time or until scared. CurrentAction and IsScared are shared across these steps, and every change
 * of action is raised through EventBirdActionChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using PC.TerrainGrid;
using Sirenix.Utilities;
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCBird : MonoBehaviour
    {
        /// <summary>
        /// Raised by ChangeAction on every transition, including the first circling; an occupied
        /// sitting place listens to it to play its sound on Standing.
        /// </summary>
        public event Action<BirdAction> EventBirdActionChanged;
        
        [SerializeField] private PCBirdSphereCaster SphereCaster;
        [SerializeField] private Transform BirdVisuals;
        [SerializeField] private Animator BirdAnimator;
        [SerializeField] private Transform PathsParent;

        /// <summary>
        /// The Vector2 fields in these groups are (min, max) ranges sampled by GetRandomValue:
        /// StandingTime in seconds, HumanDetectingRadius as the detector's trigger radius,
        /// AscendWorldHeight as the scale of the ascent.
        /// </summary>
        [Header("Standing")]
        [SerializeField] private Vector2 StandingTime;
        [SerializeField] private Vector2 HumanDetectingRadius;

        [Header("Ascending")]
        [SerializeField] private Vector2 AscendWorldHeight;
        /// <summary>
        /// Its waypoints are used as unit offsets that GetAscendingPathWaypoints scales by a random
        /// height, so the pattern's own size only sets proportions.
        /// </summary>
        [SerializeField] private DOTweenPath AscendingPathPattern;

        [Header("Descending")]
        [SerializeField] private float LandingDistanceMultiplier;
        [SerializeField] private List<DOTweenPath> DescendingPathPatterns;

        [Header("Circling")]
        [SerializeField] private List<DOTweenPath> CirclingPaths;
        [SerializeField] private Vector2 CirclingTime;

        [Header("Debug view")]
        private BirdAction CurrentAction;
        /// <summary>
        /// Non-null only while circling; OnEnable and OnDisable resume and pause it, and
        /// PerformDescendingAction reads its duration as the speed.
        /// </summary>
        private DOTweenPath CurrentlyPlayedPath;
        
        /// <summary>
        /// Set only while standing or descending, and cleared again by whichever of those
        /// coroutines reacts to it.
        /// </summary>
        private  bool IsScared;
        
        /// <summary>
        /// Reserved with Occupy when circling ends and released with Free at the start of the next
        /// ascent.
        /// </summary>
        private PCBirdSittingPlace CurrentSittingPlace;

        /// <summary>
        /// Landing is postponed while this tile is hidden in fog of war.
        /// </summary>
        private PCTerrainGridTile InitialTile;

        private static readonly int StandingParameterHash = Animator.StringToHash("Standing");
        private static readonly int AscendingParameterHash = Animator.StringToHash("Ascending");
        private static readonly int CirclingParameterHash = Animator.StringToHash("Circling");
        private static readonly int DescendingParameterHash = Animator.StringToHash("Descending");
        private static readonly int FlappingIntensityParameterHash = Animator.StringToHash("FlappingIntensity");
        private static readonly int IsCloseToLandingParameterHash = Animator.StringToHash("IsCloseToLanding");
        private static readonly int FlyingStateHash = Animator.StringToHash("Flying");

        [SerializeField] private GameObject DescendingWaypointPrefab;
        
        private PCScarecrowDetector ScarecrowDetector;


        public void Initialize(PCTerrainGridTile initialTile)
        {
            InitialTile = initialTile;
            
            SetupScarecrowDetector();
            InitialAction();
        }

        private void InitialAction()
        {
            // Raises the visuals by a random ascent height so the first circle starts in the air,
            // as if an ascent had just finished.
            BirdVisuals.Translate(Vector3.up * GetRandomValue(AscendWorldHeight));
            StartCoroutine(PerformCirclingAction(CirclingPaths.GetRandomElement(), true));
        }

        private void OnDestroy()
        {
            // Unsubscribes from the detector that SetupScarecrowDetector subscribed to, and stops
            // any running state coroutine.
            ScarecrowDetector.EventScarecrowDetected -= OnEventScarecrowDetected;
            StopAllCoroutines();
        }
        
        private void OnEnable()
        {
            // Resumes the circling path that OnDisable paused, so the bird continues where it
            // stopped.
            if (CurrentlyPlayedPath != null)
            {
                CurrentlyPlayedPath.DOPlay();
            }
        }

        private void OnDisable()
        {
            if (CurrentlyPlayedPath != null)
            {
                CurrentlyPlayedPath.DOPause();
            }
        }

        private void SetupScarecrowDetector()
        {
            // The detector must sit on BirdVisuals so it moves with the bird; if it has no
            // SphereCollider, a trigger one is added.
            ScarecrowDetector = BirdVisuals.GetComponent<PCScarecrowDetector>();
            ScarecrowDetector.EventScarecrowDetected += OnEventScarecrowDetected;

            SphereCollider detectorCollider = ScarecrowDetector.GetComponent<SphereCollider>();
            if (detectorCollider == null)
            {
                detectorCollider = ScarecrowDetector.gameObject.AddComponent<SphereCollider>();
                detectorCollider.isTrigger = true;
            }

            // The radius is picked once per Initialize from HumanDetectingRadius, so each bird
            // reacts at its own distance.
            detectorCollider.radius = GetRandomValue(HumanDetectingRadius);
        }

        private void OnEventScarecrowDetected()
        {
            // Scares while ascending or circling are ignored, because the bird is already in the
            // air.
            if (CurrentAction == BirdAction.Standing || CurrentAction == BirdAction.Descending)
            {
                IsScared = true;
            }
        }
        
        private void SetProperAnimatorState(string additionalAnimatorTriggerName = null)
        {
            // Exactly one of the four state bools is true at a time, matching CurrentAction.
            BirdAnimator.SetBool(StandingParameterHash, CurrentAction == BirdAction.Standing);
            BirdAnimator.SetBool(AscendingParameterHash, CurrentAction == BirdAction.Ascending);
            BirdAnimator.SetBool(CirclingParameterHash, CurrentAction == BirdAction.Circling);
            BirdAnimator.SetBool(DescendingParameterHash, CurrentAction == BirdAction.Descending);

            // Crow can play "turn left" and "turn right" animations, as additional descending path options.
            if (additionalAnimatorTriggerName != null)
            {
                // Fired in addition to the Descending bool, only when the chosen descending
                // pattern carries PCAdditionalBirdPathInfo.
                BirdAnimator.SetTrigger(additionalAnimatorTriggerName);
            }

            if (CurrentAction == BirdAction.Ascending)
            {
                // FlappingIntensity is set to 1 on ascent only; no other state changes it here.
                BirdAnimator.SetFloat(FlappingIntensityParameterHash, 1);
            }
        }

#region CALLED COROUTINES 
        
        private IEnumerator PerformStandingAction()
        {
            ChangeAction(BirdAction.Standing);
            
            SetProperAnimatorState();

            // The timer adds Time.deltaTime each frame until it passes a random duration or a
            // scare arrives. With StandingTime (2, 5), a roll of 3.4 ends the stand after about
            // 3.4 seconds unless a scare comes first.
            for (float randomStandingTime = GetRandomValue(StandingTime), timer = 0; timer < randomStandingTime && !IsScared; timer += Time.deltaTime)
            {
                yield return null;
            }

            // Clears the scare so it does not cut the next descent short.
            IsScared = false;
            
            PerformAscendingAction();
        }

        private void PerformAscendingAction()
        {
            if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
            {
                return;
            }

            ChangeAction(BirdAction.Ascending);
            
            SetProperAnimatorState();

            // Frees the reserved place so other birds can pick it, and drops the reference before
            // flying off.
            if (CurrentSittingPlace == null)
            {
                Debug.LogError(name + " tries to perform Ascend action, but it has no sitting place!");
            }
            else
            {
                CurrentSittingPlace.Free();
                CurrentSittingPlace = null;
            }
            
            // The circling path is chosen now, so its duration can set the ascent speed and the
            // same path is then circled after the ascent.
            DOTweenPath circlingPathToPlay = CirclingPaths.GetRandomElement();
            float ascendPathDistance = GetRandomValue(AscendWorldHeight);
            // Because the tween below is speed based, this duration value is used as units per
            // second, not seconds.
            float circlingPathSpeed = circlingPathToPlay.duration;

            // Flies through world-space waypoints, looking 2% ahead along the path and clearing
            // roll on every update; circling starts only when the tween completes.
            BirdVisuals.DOPath(GetAscendingPathWaypoints(ascendPathDistance), circlingPathSpeed, PathType.CatmullRom)
                .SetSpeedBased()
                .SetLookAt(0.02f, true)
                .SetEase(Ease.Linear)
                .OnUpdate(ResetBirdsZRotation)
                .OnComplete(() =>
                {
                    if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
                    {
                        StartCoroutine(PerformCirclingAction(circlingPathToPlay));
                    }
                });
        }

        private void ResetBirdsZRotation()
        {
            // Keeps pitch and yaw from the look-ahead but zeroes roll, so the bird never banks.
            BirdVisuals.rotation = Quaternion.Euler(BirdVisuals.rotation.eulerAngles.x, BirdVisuals.rotation.eulerAngles.y, 0);
        }

        private Vector3[] GetAscendingPathWaypoints(float desiredHeight)
        {
            // The pattern's waypoints are copied so it stays unchanged. Each copy is scaled on all
            // axes by the height, optionally mirrored on x, and turned into world space from the
            // bird's pose: (1, 0.5, 2) at height 10 turning left becomes local (-10, 5, 20).
            List<Vector3> pathPoints = new List<Vector3>(AscendingPathPattern.wps);
            List<Vector3> createdWaypoints = new List<Vector3>(AscendingPathPattern.wps.Count);

            bool turnLeftWhileAscending = UnityEngine.Random.Range(0, 2) == 1;

            for (int i = 0; i < pathPoints.Count; i++) {
                pathPoints[i] = new Vector3(pathPoints[i].x * desiredHeight * (turnLeftWhileAscending ? -1 : 1), pathPoints[i].y * desiredHeight, pathPoints[i].z * desiredHeight);
                createdWaypoints.Add(BirdVisuals.TransformPoint(pathPoints[i]));
            }

            return createdWaypoints.ToArray();
        }

        private IEnumerator PerformCirclingAction(DOTweenPath circlingPathToPlay, bool playFlyingAnimationFromRandomFrame = false)
        {
            ChangeAction(BirdAction.Circling);
            
            if (playFlyingAnimationFromRandomFrame)
            {
                // On the first circle the Flying state starts at a random normalized time and the
                // state bools are not set; later circles set them through SetProperAnimatorState.
                BirdAnimator.Play(FlyingStateHash, -1, UnityEngine.Random.Range(0f, 1f));
            }
            else
            {
                SetProperAnimatorState();
            }

            PlayNewPath(circlingPathToPlay);

            // Waits at least one random circling period; each failed check, because of fog of war
            // or no free sitting place, costs another full period.
            do
            {
                yield return new WaitForSeconds(GetRandomValue(CirclingTime));
            }
            while(InitialTile.IsHiddenInFogOfWar || !TryAssignProperSittingPlace());
            
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
            {
                StartCoroutine(PerformDescendingAction());
            }
        }

        private bool TryAssignProperSittingPlace()
        {
            // A found place is occupied immediately, which subscribes it to this bird's action
            // changes before the descent starts.
            if (!SphereCaster.TryGetSittingPlace(out var sittingPlace))
                return false;
            
            CurrentSittingPlace = sittingPlace;
            CurrentSittingPlace.Occupy(this);
            return true;
        }

        private IEnumerator PerformDescendingAction()
        {
            ChangeAction(BirdAction.Descending);

            DOTweenPath descendingPathPattern = DescendingPathPatterns.GetRandomElement();
            PCAdditionalBirdPathInfo additionalBirdPathInfo = descendingPathPattern.GetComponent<PCAdditionalBirdPathInfo>();

            SetProperAnimatorState(additionalBirdPathInfo != null ? additionalBirdPathInfo.AdditionalAnimatorTriggerName : null);

            // Read before StopCurrentPath clears CurrentlyPlayedPath, so descent keeps the
            // circling speed; a circling path must be playing when this runs.
            float pathSpeed = CurrentlyPlayedPath.duration;
            
            StopCurrentPath();

            Vector3 landingPoint = CurrentSittingPlace.transform.position;
            // Yaw toward the landing point on the horizontal plane, taken from the pose at the
            // start of descent and applied only on landing.
            Quaternion desiredRotation = Quaternion.LookRotation(new Vector3(landingPoint.x, BirdVisuals.position.y, landingPoint.z) - BirdVisuals.position, Vector3.up);

            float landingDistance = pathSpeed * LandingDistanceMultiplier;
            bool landingAnimationTriggered = false;

            var descendingPath = GetInitializedDescendingPath(descendingPathPattern, additionalBirdPathInfo, landingPoint, pathSpeed);
            
            // Runs each frame until the bird is within 0.01 units of the landing point, is scared,
            // or the place is destroyed or disabled; SafeIsUnityNull also treats destroyed Unity
            // objects as null.
            while (Vector3.Distance(BirdVisuals.position, landingPoint) > 0.01f && !IsScared && !CurrentSittingPlace.SafeIsUnityNull() && CurrentSittingPlace.isActiveAndEnabled)
            {
                if (!landingAnimationTriggered && Vector3.Distance(BirdVisuals.position, landingPoint) < landingDistance)
                {
                    BirdAnimator.SetTrigger(IsCloseToLandingParameterHash);
                    landingAnimationTriggered = true;
                }

                yield return null;
            }

            // Kill(false) stops the tween without jumping to its end, so on an abort the bird
            // ascends from where it is.
            descendingPath.Kill(false);
            
            // On an abort, CurrentSittingPlace is still set, so the ascent frees it.
            if (IsScared || CurrentSittingPlace.SafeIsUnityNull() || !CurrentSittingPlace.isActiveAndEnabled)
            {
                IsScared = false;
                
                PerformAscendingAction();
            }
            else
            {
                // Snaps onto the exact point and yaw, since the loop ends within 0.01 units and
                // the tween's rotation may differ.
                BirdVisuals.position = landingPoint;
                BirdVisuals.rotation = desiredRotation;
                
                if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
                {
                    StartCoroutine(PerformStandingAction());
                }
            }
        }
        
#endregion
        
        

        private void ChangeAction(BirdAction action)
        {
            CurrentAction = action;
            
            EventBirdActionChanged?.Invoke(action);
        }

        /// <summary>
        /// Builds the world-space descent tween at the circling speed. With path info, each update
        /// sets timeScale from the speed curve at the fraction of the path done; a curve value of
        /// 0.5 at 50% halves the speed there.
        /// </summary>
        private Tweener GetInitializedDescendingPath(DOTweenPath descendingPathPattern, PCAdditionalBirdPathInfo additionalBirdPathInfo, Vector3 landingPoint, float pathSpeed)
        {
            Vector3[] waypoints = GetDescendingPathWaypoints(descendingPathPattern, landingPoint);

            Tweener descendingPath = BirdVisuals.DOPath(waypoints, pathSpeed, PathType.CatmullRom)
                .SetSpeedBased()
                .SetLookAt(0.02f, true)
                .SetEase(Ease.Linear);

            if (additionalBirdPathInfo != null)
            {
                descendingPath.OnUpdate(() =>
                {
                    if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
                    {
                        ResetBirdsZRotation();
                        descendingPath.timeScale = additionalBirdPathInfo.SpeedCurve.Evaluate(descendingPath.ElapsedPercentage(false));
                    }
                });
            }
            else
            {
                descendingPath.OnUpdate(ResetBirdsZRotation);
            }

            return descendingPath;
        }

        /// <summary>
        /// For all waypoints of descendingPathPattern, creates new point in the waypoints array. The new points are rotated in its forward axis
        /// towards desired landingPoint. Their distance from the bird visuals is calculated proportionally to axis difference between
        /// landing point and bird visuals - so their relative positions are kept.
        /// See also logic of AscendingPathWaypoints().
        /// </summary>
        /// <param name="descendingPathPattern"></param>
        /// <param name="landingPoint"></param>
        /// <returns></returns>
        private Vector3[] GetDescendingPathWaypoints(DOTweenPath descendingPathPattern, Vector3 landingPoint)
        {
            if (descendingPathPattern.wps.Count == 0)
            {
                Debug.LogError("Bird's descending path pattern has no waypoints!");
                // An empty pattern gives a one-point path straight to the landing point.
                return new[] { landingPoint };
            }
            
            List<Vector3> pathPoints = new List<Vector3>(descendingPathPattern.wps);
            List<Vector3> createdWaypoints = new List<Vector3>(descendingPathPattern.wps.Count);
            
            // Kept at the bird's height, so the angle below is a pure yaw.
            var birdToTargetVector = new Vector3(landingPoint.x, BirdVisuals.position.y, landingPoint.z) - BirdVisuals.position;

            Vector3 birdForwardOnHorizontalPlane = new Vector3(BirdVisuals.forward.x, 0f, BirdVisuals.forward.z);
            // The first angle is the yaw the path still has to turn toward the target; the second
            // is the bird's current heading relative to world forward.
            var angleFromBirdToTargetY = Vector3.SignedAngle(birdForwardOnHorizontalPlane, birdToTargetVector, Vector3.up);
            var angleFromWorldForwardToBirdY = Vector3.SignedAngle(Vector3.forward, birdForwardOnHorizontalPlane, Vector3.up);

            Vector3 birdToTargetVectorWithYDistance = landingPoint - BirdVisuals.position;
            Vector3 birdToTargetVectorWithoutYDistance = new Vector3(birdToTargetVectorWithYDistance.x, 0f, birdToTargetVectorWithYDistance.z);
            // Horizontal distance scales x and z; the absolute height difference scales y.
            float birdToTargetMagnitudeOnHorizontalPlain = birdToTargetVectorWithoutYDistance.magnitude;

            bool turnLeftWhileDescending = UnityEngine.Random.Range(0, 2) == 1;
            
            for (int i = 0; i < pathPoints.Count; i++) {
                
                // The pattern is scaled to this descent: with a horizontal distance of 20 and a
                // drop of 8, point (0.5, -1, 1) becomes (±10, -8, 20).
                pathPoints[i] = new Vector3(pathPoints[i].x * birdToTargetMagnitudeOnHorizontalPlain * (turnLeftWhileDescending ? -1 : 1),
                    pathPoints[i].y * Mathf.Abs(birdToTargetVectorWithYDistance.y),
                    pathPoints[i].z * birdToTargetMagnitudeOnHorizontalPlain);

                // Point i is turned by (i + 1) / n of the angle, so the path curves gradually:
                // with 4 points and 80 degrees, the turns are 20, 40, 60 and 80.
                pathPoints[i] = Quaternion.Euler(0f, angleFromBirdToTargetY * ((i + 1f) / pathPoints.Count), 0) * pathPoints[i];
                
                // Rotating by the bird's heading and adding its position maps the pattern's +z
                // onto the bird's horizontal forward in world space.
                createdWaypoints.Add(Quaternion.Euler(0f, angleFromWorldForwardToBirdY, 0) * pathPoints[i] + BirdVisuals.position);
            }
            
            return createdWaypoints.ToArray();
        }

        /// <summary>
        /// Moves PathsParent to the bird's pose so the path plays relative to where the bird is,
        /// then parents the visuals to the path so its animation carries them, restarting from the
        /// beginning.
        /// </summary>
        private void PlayNewPath(DOTweenPath newPath)
        {
            CurrentlyPlayedPath = newPath;
            PathsParent.position = BirdVisuals.position;
            PathsParent.rotation = BirdVisuals.rotation;

            BirdVisuals.SetParent(CurrentlyPlayedPath.transform);
            CurrentlyPlayedPath.DORestart();
        }

        private void StopCurrentPath()
        {
            // Moves the visuals back under the bird root, pauses the path and resets its local
            // pose, so the next PlayNewPath starts it from a clean offset.
            BirdVisuals.SetParent(transform);

            CurrentlyPlayedPath.DOPause();
            CurrentlyPlayedPath.transform.localPosition = Vector3.zero;
            CurrentlyPlayedPath.transform.localRotation = Quaternion.identity;
            CurrentlyPlayedPath = null;
        }

        /// <summary>
        /// Draws a float between x (min) and y (max) of the range.
        /// </summary>
        private float GetRandomValue(Vector2 valuesVector) => UnityEngine.Random.Range(valuesVector.x, valuesVector.y);
    }
}
