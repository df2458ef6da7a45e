/*
 * Deconstruction driven by a production cycle that citizens work on. Initialize builds the
 * workforce, the cycle, a builder-constrained request provider and a waiting-executors queue, and
 * this command owns all of them. Run wires them together and starts the cycle once the structure's
 * heaps are empty. When the cycle ends, OnProductionCycleFinished hands over to the base finish
 * logic. The command also presents itself to logistics as a construction request provider,
 * reporting its deconstruction products as construction materials.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Logistics;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCDeconstructionProductionCycleCommand : PCDeconstructionCommand, IConstructionProductionCycleProvider, IWorkforceProvider, IProductionClient, IPCConstructionRequestsProvider, IPCLogisticPriorityProvider, IPCLogisitcRequestWaitingExecutorsQueueProvider
	{
		[SerializeField] private PCProductionCycle ProductionCycle;
		[SerializeField] private PCCitizenWorkforce Workforce;
		[Inject] private PCTimeManager TimeManager;
		[Inject] PCCitizenManager CitizenManager;
		[SerializeField] private PCLogisticRequestProvider _ConstructionRequestProvider;

		/// <summary>
		/// Progress the cycle starts from. If progress is at least 1 after starting, the cycle is
		/// force-finished at once.
		/// </summary>
		[SerializeField] private float InitialProgress = 0f;

		[field: SerializeField] public event Action<PCDeconstructionCommand> AfterProductionCycleCreatedEventListeners;

		public PCProductionCycle GetProductionCycle()
		{
			return ProductionCycle;
		}

		public PCCitizenWorkforce GetPrimaryWorkforce()
		{
			return Workforce;
		}
		
		public PCLogisticPoint LogisticPoint => StructureInstance.LogisticPoint;
		public PCLogisticRequestProvider ConstructionRequestProvider => _ConstructionRequestProvider;

		[field: SerializeField] public PCLogisitcRequestWaitingExecutorsQueue WaitingExecutorsQueue { get; private set; }

		[field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionRunned;
		[field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionFinished;
		[field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionCanceled;
		[field: SerializeField] public event Action<IPCConstructionRequestsProvider> EventConstructionUncanceled;
		[field: SerializeField] public event Action EventConstructionFinishedAndClearedWorkers;

		[field: SerializeField]
		public bool IsPackingProcess { get; set; }
		[field: SerializeField]
		public PCWarehouseStateController StateControllers { get; private set; }
		[field: SerializeField]
		public PCRequestAccessibilityStateController RequestAccessibilityStateController { get; private set; }
		
		/// <summary>
		/// Sirenix's SafeIsUnityNull treats destroyed Unity objects as null.
		/// </summary>
		private bool StateControllersCreated => StateControllers.SafeIsUnityNull() == false;

		public override bool Initialize(IDeconstructableInstance toDeconstruct, bool generateDeconstructionProducts = true)
		{
			// The base result is ignored here, and the return below rechecks the target.
			base.Initialize(toDeconstruct, generateDeconstructionProducts);

			Workforce = GenericFactory.Create<PCCitizenWorkforce>(this);

			ProductionCycle = GenericFactory.Create<PCProductionCycle>(this);
			
			_ConstructionRequestProvider = GenericFactory.Create<PCLogisticRequestProvider>(this);
			// Deconstruction requests are limited to builders, matching the constraint the base
			// sets on the heaps.
			_ConstructionRequestProvider.Initialize(StructureInstance.LogisticPoint, ERequestConstrain.Builder);
			
			WaitingExecutorsQueue = GenericFactory.Create<PCLogisitcRequestWaitingExecutorsQueue>(this).Initialize(this);
			return ExistInstanceToDeconstruct();
		}

		public void SetInitialProgress(float value)
		{
			InitialProgress = value;
		}

		private void CreateStatesControllers()
		{
			// The controllers are created once and never during a packing process.
			if (StateControllersCreated == false && IsPackingProcess == false)
			{
				StateControllers = GenericFactory.Create<PCWarehouseStateController>(this).Initialize(this, ERequestConstrain.Builder);
				RequestAccessibilityStateController = GenericFactory.Create<PCRequestAccessibilityStateController>(this).Initialize(Workforce, this, ERequestConstrain.Builder);
			}
		}
		
		public override void Run()
		{
			CreateStatesControllers();
			// Requires Initialize to have created Workforce. Slots come from the archetype's
			// construction slots by skill.
			Workforce.Initialize(this, ConstructionRequestProvider, GetBuildableArchetype().GetConstructionSlotsBySkills(), false);

			ProductionCycle.Initialize(Workforce, this);
			AfterProductionCycleCreatedEventListeners?.Invoke(this);

            //check heaps -> will start the production cycle once the resources are here
            StructureInstance.StructureResourceManager.TransferSuppliesToHeaps();
			if (StructureInstance.StructureResourceManager.HeapManager.IsEmpty())
			{
				StartProductionCycle();
			}
			else
			{
				// This subscription is removed in StartProductionCycle or in Dispose.
				StructureInstance.StructureResourceManager.HeapManager.EventHeapEmpty += StartProductionCycle;
			}

			DeconstructionRunnedListeners?.Invoke();
		}

		void StartProductionCycle()
		{
			// Unsubscribes first so a later empty-heap event cannot start the cycle a second time.
			StructureInstance.StructureResourceManager.HeapManager.EventHeapEmpty -= StartProductionCycle;
			
			CitizenManager.GetState().EventFreeCitizenCountChanged += OnCitizenCountChanged;
			
			ProductionCycle.StartProductionCycle(InitialProgress);

			// For example, SetInitialProgress(1f) makes the cycle finish immediately, and
			// EventConstructionRunned is not raised.
			if (GetProductionCycle().GetProgress() >= 1f)
			{
				GetProductionCycle().ForceFinishProductionCycle();
			}
			else
			{
				EventConstructionRunned?.Invoke(this);
			}
		}

		public override bool CanCancelDeconstructing()
		{
			// Cancelling is allowed until the cycle reports Done.
			return !ProductionCycle.Done;
		}

		public void InstantlyFinishDeconstructing()
		{
			// IsRunning is false both before the start and while paused. In either case the cycle
			// is started before it is forced to finish.
			if (!IsRunning())
			{
				StartProductionCycle();
			}
			
			ProductionCycle.ForceFinishProductionCycle();
		}

		public bool IsConstructionRunning => IsRunning();
		public override bool IsRunning()
		{
			// Unity's implicit bool treats a null or destroyed cycle as not running.
			if (ProductionCycle == false)
			{
				return false;
			}

			return ProductionCycle.IsRunning() && !ProductionCycle.IsPaused();
		}

		public int GetWorkforceCount()
		{
			return Workforce.GetWorkingWorkforceCount();
		}

		public int GetWorkforceSlots()
		{
			return GetBuildableArchetype().GetConstructingWorkforceSlots();
		}

		public bool CanHaveWorkers => true;

		void OnCitizenCountChanged()
		{
		}

		public int GetProductionCyclePoints()
		{
			if (!IsPackingProcess)
			{
				// Packing processes use the archetype's packing points instead of its constructing
				// points.
				return GetBuildableArchetype().GetConstructingProductionPoints();
			}

			return GetBuildableArchetype().GetPackingProductionPoints();
		}

		public void OnProductionCycleUpdated(float progress)
		{
			DeconstructionProgressUpdatedListeners?.Invoke(progress);
		}

		public void OnProductionCycleFinished()
		{
			// Order matters: the base marks the command finished and notifies the target, then the
			// construction-finished event fires, then workers are released.
			OnDeconstructionFinished();
			
			EventConstructionFinished?.Invoke(this);
			Workforce.ClearWorkers();
			EventConstructionFinishedAndClearedWorkers?.Invoke();
		}

		public bool CanFinishProductionCycle()
		{
			// The cycle can complete only while at least one citizen is working.
			return GetWorkforceCount() > 0;
		}

		public override float GetProductionProgress()
		{
			if (ProductionCycle == false)
			{
				return 0f;
			}

			return ProductionCycle.GetProgress();
		}

		public bool IsProgressHidden()
		{
			return ProductionCycle.IsProgressHidden();
		}

		protected override void OnCancel()
		{
			base.OnCancel();
			
			// Progress listeners see 0 before the cycle stops.
			OnProductionCycleUpdated(0.0f);
			ProductionCycle.StopProductionCycle();

			EventConstructionCanceled?.Invoke(this);
		}

		public override void Dispose()
		{
			// Owned objects are unsubscribed and destroyed before base Dispose, which leads to
			// OnDisposed.
			CitizenManager.GetState().EventFreeCitizenCountChanged -= OnCitizenCountChanged;

			// Unity's bool check skips unsubscribing when the structure is already destroyed.
			if (StructureInstance)
			{
				StructureInstance.StructureResourceManager.HeapManager.EventHeapEmpty -= StartProductionCycle;
			}

			if (ProductionCycle)
			{
				ProductionCycle.Dispose();
				ScriptableObject.DestroyImmediate(ProductionCycle);
			}

			ScriptableObject.DestroyImmediate(WaitingExecutorsQueue);
			base.Dispose();
		}

		public override void OnDisposed()
		{
			if (WasDisposed())
			{
				VMDebug.ErrorInstanceMultipleDispose(GetType());
				return;
			}

			// Workers are released and the workforce destroyed before base OnDisposed may dispose
			// the target.
			Workforce.ClearWorkers();
			ScriptableObject.DestroyImmediate(Workforce);
			
			ScriptableObject.DestroyImmediate(ProductionCycle);
			
			base.OnDisposed();
		}

		public IReadOnlyList<PCCitizenWorkforce> GetWorkforces()
		{
			// Builds a new one-element list on every call.
			return new List<PCCitizenWorkforce> {Workforce};
		}
		
		public void CancelProcess()
		{
			Cancel();
		}

		public string GetWorkforceProviderName => GetBuildableArchetype().GetName();
		public PCResourceSet GetConstructionMaterials => GetDeconstructionMaterials();
		public PCResourceSet GetAdjustingRequestsSet() => GetDeconstructionMaterials();

		/// <summary>
		/// A deconstruction produces no construction products, so this returns null.
		/// </summary>
		public PCResourceSet GetConstructionProducts => null;

		public IBuildableArchetype GetConstructionArchetype => GetBuildableArchetype();

		public bool IsUpgradeCommand => false;
	}
}
