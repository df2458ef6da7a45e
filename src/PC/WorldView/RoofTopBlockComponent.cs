/*
 * Holds a roof-top block's collider, containers, size and per-layer visual overrides. At play time
 * it adds a PCAutoRemovableDecoration to each top-level piece under the removable decoration
 * containers. It does this once the game manager reports the game is ready: immediately if it
 * already is, otherwise through the ready event, which OnDestroy unsubscribes from.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.UI;
using Sirenix.Serialization;
using Zenject;
 
namespace PC.WorldView
{
	[Serializable]
	public class RoofTopBlockComponent : MonoBehaviour
	{ 

		public static bool DrawGizmos = false;
		[Inject] public IGameManager GameManager;
		[Inject] public PCTerrainGridManager TerrainGridManager;

		public Collider RoofTopCollider;
		public Transform ObstacleCollidersContainer;
		public Transform RoofTopContainer;
		public Transform BuildingWallsContainer;

		public List<Transform> VisualContainers = new List<Transform>();
		public List<Transform> RemovableDecorationsContainers = new List<Transform>();

		public List<LayerToTransforms> VisualsToOverrideLayer = new List<LayerToTransforms>();

		private List<Vector3> AvailableTilesPositions = new List<Vector3>();

		public bool ComplexCollider;

		public bool PrefabUseLegacyWorldScale = true;
	 

		[Range(0, 3)]
		public int RotationIndex;

		private Vector3 SnappedPosition;

		public PCTerrainGridController TerrainGridController { get; set; }
		public PCTerrainGridControllerInEditMode EditorModeController { get; set; }

		/// <summary>
		/// Logs an error and returns false when any required reference is missing or
		/// VisualContainers is null or empty.
		/// </summary>
		private bool CheckIsValid()
		{
			if (RoofTopCollider.SafeIsUnityNull() || ObstacleCollidersContainer.SafeIsUnityNull() || RoofTopContainer.SafeIsUnityNull() || BuildingWallsContainer.SafeIsUnityNull() || VisualContainers.IsNullOrEmpty())
			{
				Debug.LogError("Component " + this.name + " isn't valid. Check all parameters!");
				return false;
			}

			return true;
		}

		/// <summary>
		/// The x value is the width and the y value is the length, as GetWidth and GetLength read
		/// them; the default is 1 by 1.
		/// </summary>
		public Vector2Int Size = Vector2Int.one; 
		public bool IsSelected { get; set; }

		public int GetWidth() => Size.x;
		public int GetLength() => Size.y;

		void Start()
		{
			if (!Application.isPlaying)
			{
				return;
			}

			if (RemovableDecorationsContainers == null)
			{
				return;
			}

			// With no injected GameManager, the decorations are tagged straight away rather than
			// waiting.
			if (GameManager != null && !GameManager.IsGameReadyToPlay())
			{ 
				GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
				return;
			}

			OnGameReadyToPlay();
		}

		private void OnGameReadyToPlay()
		{
			if (GameManager != null)
			{
				GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
			}

			foreach (var rootPieceContainer in RemovableDecorationsContainers)
			{
				// GetComponentInChildren returns the container's own Transform first, and
				// iterating a Transform visits its direct children, so only top-level pieces are
				// considered.
				foreach (Transform pieceTransform in rootPieceContainer.GetComponentInChildren<Transform>())
				{
					if (pieceTransform.parent == rootPieceContainer)
					{
						// GetOrAdd keeps a piece from getting a second component if it already has
						// one.
						pieceTransform.gameObject.GetOrAddComponent<PCAutoRemovableDecoration>();
					}
				}
			}
		}

		void OnDestroy()
		{
			if (GameManager != null)
			{
				// Removing a handler that was never added does nothing, so this is fine when Start
				// returned early.
				GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
			}
		}

		[Serializable]
		public class LayerToTransforms
		{
			public int Layer;
			public List<Transform> Transforms = new List<Transform>();
		}

	}
	
	public class BlockFieldToCopy : Attribute
	{

	}
}
