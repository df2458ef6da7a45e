/*
 * Lazily initializes saved structures after a load, and separately initializes queued structures a
 * few per frame. When the game is loading from a save, OnGameReadyToPlay runs once the game is
 * ready. It walks a snapshot of the building manager's created structures that need lazy
 * initialization. Each one is initialized at once, offered to the show-in-world handler, or held
 * until its first reveal. Structures passed to AddStructureToLazyInitializationQueue are drained
 * by one coroutine, and IsFinished reports whether that coroutine is still set.
 */
using Junkhive;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using Zenject;

namespace PC {
	public class PCStructureInstanceLazyInitializationController : MonoBehaviour {
		/// <summary>
		/// Filled only by AddStructureToLazyInitializationQueue and emptied in FIFO order by the
		/// coroutine.
		/// </summary>
		private Queue<PCStructureInstance> StructureInstancesToInitialize = new();
		/// <summary>
		/// Number of initializations per frame before the coroutine yields. With 3, three
		/// structures are initialized and then it waits a frame. A value of 0 or less behaves like
		/// 1, because the counter check passes after every item.
		/// </summary>
		[SerializeField] private int InitializationsPerUpdate = 1;
		
		[Inject] private IGameManager GameManager;
		[Inject] private PCBuildingManager BuildingManager;

		/// <summary>
		/// Non-null while a drain coroutine is running. It keeps a second one from starting, and
		/// IsFinished reads it.
		/// </summary>
		private IEnumerator LazyInitizalizationCoroutine;

		/// <summary>
		/// Subscribers return true if they showed the structure. With several subscribers, the
		/// invocation returns only the last one's result.
		/// </summary>
		public event Func<PCStructureInstance, bool> EventTryShowLazyStructureInWorld;

		public bool IsFinished() {
			return LazyInitizalizationCoroutine == null;
		}

		/// <summary>
		/// Only a save load triggers the pass. If the game is already ready, the handler runs now
		/// instead of waiting for the event.
		/// </summary>
		void Start() {
			if (GameManager.IsGameLoadingFromSave()) {
				if (!GameManager.IsGameReadyToPlay()) {
					GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
				}
				else {
					OnGameReadyToPlay();
				}
			}
		}

		void OnDestroy() {
			GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;

			if (LazyInitizalizationCoroutine != null) {
				StopCoroutine(LazyInitizalizationCoroutine);
				LazyInitizalizationCoroutine = null;
			}
		}

		void OnGameReadyToPlay() {
			GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);

			// ToList iterates a copy, so the loop is not affected by changes to the collection
			// made while it runs.
			List<PCStructureInstance> createdStructures = BuildingManager.GetState().CreatedStructures.Structures.ToList();
			foreach (var structureInstance in createdStructures) {
				if (structureInstance.RequiredLazyInitialization && !StructureInstancesToInitialize.Contains(structureInstance)) {
					bool hiddenInFog = false;

					// Only building contents carry the fog flag; any other content counts as not
					// fog-hidden.
					if (structureInstance.GetStructureContent() is PCBuildingInstance buildingInstance) {
						hiddenInFog = buildingInstance.Building.Asset.Data.HiddenInFog;
					}

					bool isHidden = (structureInstance.Visibility == PC.TerrainGrid.PCTerrainGridTileVisibilityController.Visibility.Hidden);
					// Fog-hidden buildings that are still hidden defer setup until first revealed;
					// the handler tries to show them and initializes them directly if not shown.
					bool structureShouldBeInitializedAfterbeingReavealed = hiddenInFog && isHidden;
					if (structureShouldBeInitializedAfterbeingReavealed) {
						// Each handler captures its own loop variable, and nothing here removes
						// it.
						structureInstance.EventVisibilityFirstRevealed += () => {
							if (!TryShowLazyStructureInWorld(structureInstance)) {
								structureInstance.LazyInitialization();
							}
						};
					}
					else {
						// A fog building that is already visible, or a non-fog structure that is
						// visible, is initialized at once. A hidden non-fog structure is offered
						// to the handler first.
						bool wasShownInWorld = false;
						if (isHidden) {
							wasShownInWorld = TryShowLazyStructureInWorld(structureInstance);
						}
	
						if (!wasShownInWorld) {
							structureInstance.LazyInitialization();
						}
					}
				}
			}
		}

		bool TryShowLazyStructureInWorld(PCStructureInstance structureInstance) {
			// With no subscribers the structure counts as not shown, so callers initialize it
			// directly.
			if (EventTryShowLazyStructureInWorld == null) {
				return false;
			}

			return EventTryShowLazyStructureInWorld(structureInstance);
		}

		public void AddStructureToLazyInitializationQueue(PCStructureInstance structureInstance) {
			StructureInstancesToInitialize.Enqueue(structureInstance);

			if (LazyInitizalizationCoroutine == null) {
				// The coroutine is assigned to the field before StartCoroutine runs, so the null
				// guard holds from this point on.
				StartCoroutine(LazyInitizalizationCoroutine = LazyInitizalizationCoroutineFunction());
			}
		}

		IEnumerator LazyInitizalizationCoroutineFunction() {
			int initializationsCounter = 0;
			// The first item waits at least one frame, so several structures queued in the same
			// frame are drained together.
			yield return null;

			while (StructureInstancesToInitialize.Count > 0) {
				if (GameManager.IsGameLoadingFromSave() || GameManager.IsGameDisposing() || PCGameController.gameReloadingOrQuitting) {
					Debug.LogWarning("Yeap, I'm not finished yet, but OK.");
					// Waits while the game is loading; stops the coroutine while disposing or
					// quitting. The remaining queue is kept and the field stays set.
					if (GameManager.IsGameDisposing() || PCGameController.gameReloadingOrQuitting) {
						StopCoroutine(LazyInitizalizationCoroutine);
					}
					yield return null;
				}
				else {
					PCStructureInstance structureInstance = StructureInstancesToInitialize.Dequeue();
					structureInstance.LazyInitialization();

					initializationsCounter++;
					// The counter carries across loop passes and resets only when the coroutine
					// yields.
					if (initializationsCounter >= InitializationsPerUpdate) {
						initializationsCounter = 0;
						yield return null;
					}
				}
			}

			Debug.Log("LazyInitizalizationCoroutineFunction FINISHED!");
			// Clearing the field makes IsFinished return true and lets a later enqueue start a new
			// drain.
			LazyInitizalizationCoroutine = null;
		}
	}
}
