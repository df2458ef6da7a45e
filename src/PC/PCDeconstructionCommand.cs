/*
 * Abstract base for commands that tear down a structure's content, which may be a building, a road
 * or a pending construction command. Initialize must run before anything else. It records the
 * target, its StructureInstance, the heap provider's original request constraint and a new
 * logistic priority, and it registers the command with the building manager state. Subclasses
 * implement Run and IsRunning and call OnDeconstructionFinished when the work completes.
 * TryToFinishDeconstructionCommand then moves leftovers into heaps and waits for them to empty
 * before FinishDeconstructionCommand disposes the command and either destroys the structure or
 * rebuilds a resource deposit's default building. Cancel restores the target as the structure's
 * content.
 */
using System;
using PC.Logistics;
using IXRANEX;
using Zenject;

namespace PC
{
	public abstract class PCDeconstructionCommand : PCStructureContent, IDeconstructionCommand, IPCLogisticPriorityProvider
	{
		[Inject] protected PCBuildingManager BuildingManager;

		[UnityEngine.SerializeField] private bool DeconstructionFinished;
		[UnityEngine.SerializeField] private IDeconstructableInstance InstanceToDeconstruct;

		public Action DeconstructionRunnedListeners;
		public Action<PCDeconstructionCommand> DeconstructionCanceledListeners;
		public Action<PCDeconstructionCommand> DeconstructionFinishedListeners;
		public Action<PCDeconstructionCommand> DeconstructionProductsCollectedToHeapListeners;
		public Action<PCDeconstructionCommand> DeconstructionFinishedCommandListeners;
		public Action<float> DeconstructionProgressUpdatedListeners;
		public Action<IDisposableInstance> DeconstructionDisposedListeners;

		[Inject] private TerrainGrid.PCTerrainGridManager TerrainGridManager;
		
		[UnityEngine.SerializeField]
		private bool GenerateDeconstructionProducts;

		[UnityEngine.SerializeField] private PCLogisticPriority _LogisticPriority;

		[UnityEngine.SerializeField] private ERequestConstrain OriginRequestConstrain;

		public abstract void Run();
		public abstract bool IsRunning();

		/// <summary>
		/// The runtime type test is false for null and for targets that are not Unity objects. It
		/// does not use Unity's destroyed-object null check.
		/// </summary>
		public bool ExistInstanceToDeconstruct()
		{
			return InstanceToDeconstruct is UnityEngine.Object;
		}

		/// <summary>
		/// Logs when the target is missing but still returns the field, so callers can receive
		/// null.
		/// </summary>
		public IDeconstructableInstance GetInstanceToDeconstruct()
		{
			if (!ExistInstanceToDeconstruct())
			{
				UnityEngine.Debug.LogError(this + " InstanceToDeconstruct doesn't exist!");
			}

			return InstanceToDeconstruct;
		}

		public PCLogisticPriority LogisticPriority => _LogisticPriority;

		/// <summary>
		/// Initializes deconstructing command. This (+some Dependencies needed) inits are separated (normaly in previous approach at initialize the those but now cant be due to mvvm requirements) => mandatory use initialization commands in svs starts
		/// </summary>
		public virtual bool Initialize(IDeconstructableInstance toDeconstruct, bool generateDeconstructionProducts)
		{
			GenerateDeconstructionProducts = generateDeconstructionProducts;
			// A null toDeconstruct throws here, before the existence check below is reached.
			StructureInstance = toDeconstruct.GetStructureInstance();
			// The original constraint is saved so FinishDeconstructionCommand can restore it after
			// TryToFinishDeconstructionCommand narrows requests to builders.
			OriginRequestConstrain = StructureInstance.GetHeapManager().GetProvider().RequestsConstrains;
			_LogisticPriority = GenericFactory.Create<PCLogisticPriority>(this).Initialize(this, StructureInstance.LogisticPoint);
			InstanceToDeconstruct = toDeconstruct;

			// The command is registered before the target is validated, so even a failed
			// initialization is known to the manager. OnDisposed sends the matching disposed
			// notification.
			BuildingManager.GetState().NotifyDeconstructionCommandCreated(this);

			if (!ExistInstanceToDeconstruct())
			{
				UnityEngine.Debug.LogError("PCBuildingDeconstructionCommand.Initialize: toDeconstruct not set");
			}

			return ExistInstanceToDeconstruct();
		}

		public override void OnDestroy()
		{
			// Fallback for when Unity destroys the object without Dispose having been called: it
			// logs through VMDebug and then disposes.
			if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed())
			{
				VMDebug.InstanceDestroyedWithoutDispose(GetType());
				Dispose();
			}

			base.OnDestroy();
		}

		public virtual bool CanCancelDeconstructing()
		{
			return false;
		}

		protected virtual void OnCancel()
		{
		}

		public void Cancel()
		{
			// The base never allows cancelling. Subclasses enable it by overriding
			// CanCancelDeconstructing.
			if (!CanCancelDeconstructing())
			{
				return;
			}

			GetInstanceToDeconstruct().OnDeconstructionCommandCanceled(this);
			OnCancel();
			
			EStructureType structureType = GetBuildableArchetype().GetStructureType();
			
			// When the target is itself a construction command, its type is mapped to the command
			// variant. For example, Road becomes RoadBuildCommand. Other types pass through
			// unchanged.
			if (InstanceToDeconstruct is PCConstructionCommand)
			{
				switch (structureType)
				{
					case EStructureType.Building:
						structureType = EStructureType.BuildingBuildCommand;
						break;
					case EStructureType.Road:
						structureType = EStructureType.RoadBuildCommand;
						break;
				}
			}
			
			// Puts the target back as the structure content in place of this command. The cast
			// throws if the target is not a PCStructureContent.
			StructureInstance.SetStructureContent(structureType, (PCStructureContent) GetInstanceToDeconstruct(), false);
			StructureInstance.RefreshGridArea();
			// DeconstructionFinished is still false here, so OnDisposed leaves the restored target
			// alive.
			Dispose();
		}

		public bool IsDeconstructionFinished()
		{
			return DeconstructionFinished;
		}

		public virtual void OnDeconstructionFinished()
		{
			DeconstructionFinished = true;

			// The finish effect is chosen by archetype: roads get their own effect object and
			// everything else gets the building effect. Both spawn at the structure's visual
			// position.
			if (InstanceToDeconstruct.GetBuildableArchetype() is PCLogisticRoad)
			{
				UnityEngine.Object.Instantiate(TerrainGridManager.BuildingRoadDeconstructionFinishedEffectObject, StructureInstance.VisualPosition, UnityEngine.Quaternion.identity);
			}
			else
			{
				UnityEngine.Object.Instantiate(TerrainGridManager.BuildingDeconstructionFinishedEffectObject, StructureInstance.VisualPosition, UnityEngine.Quaternion.identity);
			}
			
			DeconstructionFinishedListeners?.Invoke(this);
			GetInstanceToDeconstruct().OnDeconstructionCommandFinished(this);
		}

		public void TryToFinishDeconstructionCommand()
		{
			// Unity's bool check requires a live instance. With InstantBuilding set, the heap
			// stage is skipped entirely.
			if (PCArchTestController.Instance
			    && PCArchTestController.Instance.InstantBuilding)
			{
				FinishDeconstructionCommand();
			}
			else
			{
				// Supplies move into heaps, and requests are restricted to builders while the
				// heaps are cleared.
				StructureInstance.StructureResourceManager.TransferSuppliesToHeaps();
				StructureInstance.GetHeapManager().GetProvider().SetRequestsConstrains(ERequestConstrain.Builder);

				if (GenerateDeconstructionProducts)
				{
					// Products are added only if Initialize received
					// generateDeconstructionProducts as true.
					StructureInstance.GetHeapManager().AddResourcesToHeaps(GetDeconstructionMaterials(), false, true, true);
				}

				// Finishing happens at once when the heaps are already empty or a non-empty
				// resource deposit remains. Otherwise it waits for EventHeapEmpty.
				if (StructureInstance.GetHeapManager().IsEmpty() || StructureInstance.HasNonEmptyResourceDepositInstance())
				{
					FinishDeconstructionCommand();
				}
				else
				{
					StructureInstance.GetHeapManager().EventHeapEmpty += FinishDeconstructionCommand;
					DeconstructionProductsCollectedToHeapListeners?.Invoke(this);
				}
			}
		}

		void FinishDeconstructionCommand()
		{
			StructureInstance.GetHeapManager().GetProvider().SetRequestsConstrains(OriginRequestConstrain);
			DeconstructionFinishedCommandListeners?.Invoke(this);
			// Removes the handler added above so it runs for a single emptying.
			StructureInstance.GetHeapManager().EventHeapEmpty -= FinishDeconstructionCommand;

			var destroyStructureInstance = true;

			// If this archetype is the deposit's default building, the deposit is removed and the
			// structure destroyed. Otherwise the default building is built immediately on the same
			// structure, its derelict modules are set to Seen, and the structure is kept.
			if (StructureInstance.HasNonEmptyResourceDepositInstance())
			{
				var building = GetBuildableArchetype() as PCBuilding;

				if (building != null && building == StructureInstance.GetResourceDepositInstance().GetResourceDeposit().DefaultBuilding)
				{
					StructureInstance.GetResourceDepositInstance().RemoveDeposit();
				}
				else
				{
					StructureInstance.GetResourceDepositInstance().GetResourceDeposit().DefaultBuilding.ConstructImmediate(StructureInstance);
					if (StructureInstance.GetStructureContent() is PCBuildingInstance buildingInstance && buildingInstance.Building.IsDerelict)
					{
						foreach (var derelictModule in buildingInstance.DerelictModulesController.DerelictModules)
						{
							derelictModule.CurrentState = Buildings.PCBuildingDerelictModule.State.Seen;
						}
					}
					destroyStructureInstance = false;
				}
			}

			StructureInstance.RefreshGridArea();
			Dispose();

			// The structure is disposed and destroyed only after this command has disposed itself.
			if (destroyStructureInstance)
			{
				StructureInstance.Dispose();
				VMScriptableObject.DestroyImmediate(StructureInstance);
			}
		}
		
		public virtual void OnDeconstructionCanceled()
		{
			DeconstructionCanceledListeners?.Invoke(this);
			Dispose();
		}

		public override void Dispose()
		{
			// Both Dispose and OnDisposed guard against a second call. Overrides release their own
			// objects and then call base.
			if (WasDisposed())
			{
				VMDebug.ErrorInstanceMultipleDispose(GetType());
				return;
			}
			
			OnDisposed();
		}
		
		public override void OnDisposed()
		{
			if (WasDisposed())
			{
				VMDebug.ErrorInstanceMultipleDispose(GetType());
				return;
			}
			
			if (ExistInstanceToDeconstruct())
			{
				InstanceToDeconstruct.OnDeconstructionCommandDisposed(this);

				// Only a finished deconstruction disposes and destroys the target. A cancelled one
				// leaves it in place.
				if (DeconstructionFinished)
				{
					if (InstanceToDeconstruct is PCBuildingInstance buildingInstance)
					{
						buildingInstance.PrepareLogisticRequestRecieversToCancelRequests();
					}
					
					InstanceToDeconstruct.Dispose();
					
					if (InstanceToDeconstruct is VMScriptableObject bi)
					{
						VMScriptableObject.DestroyImmediate(bi);
					}
				}
			}

			BuildingManager.GetState().NotifyDeconstructionCommandDisposed(this);
			base.OnDisposed();
			_LogisticPriority?.Dispose();
			
			// Unity's overloaded bool skips DestroyImmediate when the object is already destroyed.
			if(this)
			{
				VMScriptableObject.DestroyImmediate(this);
			}
		}

		public virtual void ClearCallbacks()
		{
			DeconstructionCanceledListeners = null;
			DeconstructionFinishedListeners = null;
			DeconstructionFinishedCommandListeners = null;
			DeconstructionProgressUpdatedListeners = null;
			DeconstructionDisposedListeners = null;
			DeconstructionProductsCollectedToHeapListeners = null;
		}

		public virtual float GetProductionProgress()
		{
			// The base reports no progress. PCDeconstructionProductionCycleCommand overrides this.
			return 0f;
		}

		public override IBuildableArchetype GetBuildableArchetype()
		{
			// Delegates to the target, and GetInstanceToDeconstruct logs if the target is missing.
			return GetInstanceToDeconstruct().GetBuildableArchetype();
		}

		public PCResourceSet GetDeconstructionMaterials()
		{
			return GetInstanceToDeconstruct().GetDeconstructionProducts();
		}
	}
}
