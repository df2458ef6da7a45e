/*
 * Holds game-wide flags in static fields and passes Unity lifecycle callbacks on to the injected
 * game manager. These flags cover quit, reloading, in-game state, load revision, trunk origin and
 * last gameplay bounds. Awake registers the scene and a game-started listener. Late initialization
 * then runs either from the game-initialized event or, when the game is already ready, from a
 * coroutine that OnEnable starts one frame later. On game start the camera moves to a level start
 * holder or a structure. Quit and reload wait for running path searches and reset LeanTween, and
 * the CanExecuteOnDestroyMethod checks let destroy handlers skip work during teardown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using PC.WorldView;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCGameController : SerializedMonoBehaviour
	{
		public const bool VMSO_STACK_TRACE_DEBUG = false;

		private static bool _WasApplicationQuit = false;

		private static bool _GameReloading = false;
		private static bool _DuringGame = false;

		private static int _LoadGameRevision = -1;
		private static bool _LoadGameIsFromTrunk = false;
		private static System.Tuple<int, int, int, int> _LoadLastGameplayBounds = null;

		public static PCGameController Instance;
		[Inject]
		private IGameManager GameManager;
		[Inject]
		private PCBuildingManager BuildingManager;

		/// <summary>
		/// Runs at subsystem registration on each play start, so statics left over from a previous
		/// run, which persist when domain reload is off, do not carry into the new one.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStaticFieldsOnGameStart()
		{
			_WasApplicationQuit = false;
			_GameReloading = false;
			_DuringGame = false;

			_LoadGameRevision = -1;
			_LoadGameIsFromTrunk = false;
			_LoadLastGameplayBounds = null;

			Instance = null;

			LeanTween.reset();
		}

		public IGameManager GetGameManager()
		{
			return GameManager;
		}

		public static bool wasApplicationQuit => _WasApplicationQuit;
		public static bool gameReloadingOrQuitting => _GameReloading || wasApplicationQuit;
		public static bool isDuringGame => _DuringGame;

		public static bool isDuringGameAndIsNotReloadingOrQuitting => _DuringGame && !gameReloadingOrQuitting;
		public static int loadGameRevision => _LoadGameRevision;
		public static bool loadGameIsFromTrunk => _LoadGameIsFromTrunk;
		public static System.Tuple<int, int, int, int> loadLastGameplayBounds => _LoadLastGameplayBounds;
		/// <summary>
		/// Null means no bounds were stored, so check this before reading loadLastGameplayBounds.
		/// </summary>
		public static bool hasLoadLastGameplayBounds => _LoadLastGameplayBounds != null;
		
		void Awake()
		{
			Instance = this;

			GameManager.OnMainSceneInitialized();

			GameManager.AddOnGameStartedListener(OnGameStarted);

			// If the game is not ready yet, late initialization waits for the game-initialized
			// event; otherwise OnEnable starts it.
			if (!GameManager.IsGameReadyToPlay()) {
				GameManager.AddOnGameInitializedListener(GameManager.GameLateInitialize);
			}
		}

		private void OnEnable()
		{
			if (!GameManager.IsGameReadyToPlay())
			{
				return;
			}
			StartCoroutine(LateInitialize());
		}

		private void OnGameStarted()
		{
			// Unsubscribes first so the camera placement runs once for this subscription.
			GameManager.RemoveOnGameStartedListener(OnGameStarted);

			RTS_Camera rtsCamera = RTS_Camera.Instance;
			if (!rtsCamera) return;

			PCMapSquareStartCameraHolder cameraHolderInLevel =
				FindObjectOfType<PCMapSquareStartCameraHolder>(true);

			// A start camera holder placed in the level wins: the camera takes its position and
			// forward direction and skips the structure search.
			if (cameraHolderInLevel)
			{
				rtsCamera.CameraTarget.position = cameraHolderInLevel.transform.position;
				rtsCamera.SetForwardLookVector(cameraHolderInLevel.transform.forward);

				rtsCamera.SetTargetZoomPosition(0.7f);

				return;
			}

			Vector3 targetPosition = rtsCamera.CameraTarget.position;

			// Storage buildings come first and the encampment is appended last, so the first
			// storage building is preferred; with neither, the first structure is used, and with
			// no structures the camera stays where it is.
			List<PCBuildingInstance> buildingInstances =
				BuildingManager.GetState().CreatedStructures.StorageBuildingInstances.ToList();
			
			if (BuildingManager.GetState().CreatedStructures.EncampmentInstance)
			{
				buildingInstances.Add(BuildingManager.GetState().CreatedStructures.EncampmentInstance);
			}
			
			if (buildingInstances.Count == 0)
			{
				PCStructureInstance firstStructureInstance =
					BuildingManager.GetState().CreatedStructures.Structures.FirstOrDefault();

				if (!firstStructureInstance) return;

				targetPosition = firstStructureInstance.VisualPosition;
			}
			else
			{
				targetPosition = buildingInstances[0].VisualPosition;
			}

			// Only x and z follow the target, so the camera keeps its current height.
			rtsCamera.CameraTarget.position = new Vector3(targetPosition.x, rtsCamera.CameraTarget.position.y,
				targetPosition.z);

			Vector3 targetLocalPosition = rtsCamera.transform.localPosition;
			// Moves the camera back to the minimum zoom distance along its local z before the 0.7
			// zoom target is set.
			targetLocalPosition.z = -rtsCamera.minZoom;
			rtsCamera.transform.localPosition = targetLocalPosition;

			rtsCamera.SetTargetZoomPosition(0.7f);
		}

		private void OnDestroy()
		{
			GameManager.OnMainSceneDestroyed();
			GameManager.RemoveOnGameStartedListener(OnGameStarted);
		}

		private void OnApplicationQuit()
		{
			_WasApplicationQuit = true;
			// Running path searches end before the sections dispose their tiles.
			PCAStar.WaitForRunningSearches();
			GameManager.RemoveOnGameStartedListener(OnGameStarted);
			LeanTween.reset();
			GameManager.OnApplicationQuit();
		}

		public static void SetIsDuringGame(bool value)
		{
			_DuringGame = value;
		}

		public static void SetLoadGameRevision(int value)
		{
			_LoadGameRevision = value;
		}

		public static void SetLoadGameIsFromTrunk(bool value)
		{
			_LoadGameIsFromTrunk = value;
		}
		
		public static void SetLoadLastGameplayBounds(System.Tuple<int, int, int, int> value)
		{
			_LoadLastGameplayBounds = value;
		}
		
		public static void SetGameReloading(bool value)
		{
			_GameReloading = value;
			// Path searches still running on pool threads see it at their next node and end; this
			// waits for them, so that none reads the tiles and nodes that the teardown disposes.
			if (value)
			{
				PCAStar.WaitForRunningSearches();
				// The old game's tweens and delayed calls end with it, as at quit.
				LeanTween.reset();
			}
		}

		public static bool CanExecuteOnDestroyMethod(VMSerializableScriptableObject destroyedSerializableScriptableObject)
		{
			// Scriptable objects skip destroy logic after quit or when destroyed internally; a
			// reload does not block them here, whereas the MonoBehaviour overload checks quit and
			// reload.
			return !wasApplicationQuit && !destroyedSerializableScriptableObject.IsInternalDestroy;
		}

		public static bool CanExecuteOnDestroyMethod(MonoBehaviour destroyedMonoBehaviourObject)
		{
			return !wasApplicationQuit && !_GameReloading;
		}

		private IEnumerator LateInitialize()
		{
			yield return null; //warte bis alles bereit ist

			GameManager.GameLateInitialize();
		}
	}
}
