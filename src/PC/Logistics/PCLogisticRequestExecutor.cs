/*
 * Binds one citizen to a base receiver and runs at most one logistic request at a time through a
 * command object created in SetRequest. Command events are re-raised as this executor's own
 * events, and DetachFromCommand clears the command once it completes, cancels or is disposed.
 * After work ends, ReturnToBase sends the citizen back to the base's logistic point with a
 * position-change order. Release then frees the executor at the base or removes it. Initialize
 * must run before SetRequest, since it sets the base and citizen and registers with the executors
 * manager, whose list OnDestroy uses to detect destruction without Dispose.
 */
using System;
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens;
using PC.Positions;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC.Logistics
{
	public class PCLogisticRequestExecutor : VMSerializableScriptableObject
	{
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventRequestAdded;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventRequestStarted;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventRequestProgressed;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventRequestCompleted;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventRequestCanceled;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventExecutorRelease;
		[field: SerializeField] public event Action<PCLogisticRequestExecutor> EventDisposed;

		[Inject] private PCExecutorsManager ExecutorsManager;
		[Inject] private PCCitizenManager CitizenManager;

		public bool AutoBaseReturn;
		public bool RemoveInBase;

		[field: SerializeField] public PCLogisticRequestReceiver ExecutorBase { get; private set; }
		[field: SerializeField] public PCLogisticRequestExecuteCommand RequestExecuteCommand { get; private set; }
		[field: SerializeField] public PCCitizen Citizen { get; private set; }
		[field: SerializeField] public bool WasRequestCompleted { get; private set; }
		[field: SerializeField] public EAnimationType AnimationType { get; private set; }

		/// <summary>
		/// Busy exactly while a command is attached, because every completion, cancel and dispose
		/// path nulls the reference through DetachFromCommand.
		/// </summary>
		public bool IsExecutingRequest() => RequestExecuteCommand != null;

		public bool IsInBase => Citizen.PositionManager.TilePosIndex == ExecutorBase.LogisticPoint.TilePosIndex;

		public bool IsExecutingTargetRequest(PCLogisticRequest request) =>
			IsExecutingRequest() && RequestExecuteCommand.GetRequest() == request;

		/// <summary>
		/// Dereferences the command directly, so this and GetExecutedRequestDistance are only
		/// usable while IsExecutingRequest is true.
		/// </summary>
		public int GetExecutedRequestTraveledDistance() => RequestExecuteCommand.GetTraveledLogisticDistance();

		public int GetExecutedRequestDistance() => RequestExecuteCommand.GetLogisticDistance();

		[field: SerializeField] public bool WasDisposed { get; private set; }

		public static bool DESTROY_LOG = false;

		public enum EAnimationType
		{
			None,
			Expedition,
			ResourceScavenge
		}

		public void Initialize(PCLogisticRequestReceiver executorBase, PCCitizen citizen)
		{
			ExecutorBase = executorBase;
			Citizen = citizen;
			ExecutorsManager.RegisterExecutor(this);
		}

		/// <summary>
		/// WasDisposed is set first so a return-order callback arriving afterwards bails out in
		/// OnReturnedToBase. EventDisposed fires while the command is still attached.
		/// </summary>
		public void Dispose(bool isDead)
		{
			WasDisposed = true;
			EventDisposed?.Invoke(this);
			if (RequestExecuteCommand != null)
			{
				RequestExecuteCommand.Dispose(isDead);
			}

			EventRequestProgressed = null;
			EventRequestCompleted = null;
			EventRequestCanceled = null;
			DestroyImmediate(RequestExecuteCommand);
			DestroyImmediate(this);
		}

		/// <summary>
		/// Clearing RemoveInBase keeps Release from removing the executor from the new base because
		/// of a removal flag set for the old one.
		/// </summary>
		public void ChangeExecutorBase(PCLogisticRequestReceiver newBase)
		{
			ExecutorBase = newBase;
			RemoveInBase = false;
		}

		public void SetRequest(PCLogisticRequest request, bool autoBaseReturn)
		{
			AnimationType = EAnimationType.None;
			// The citizen's activity stays locked until Release runs with unlockActivity true.
			Citizen.NeedManager.LockCurrentActivity();
			if (RequestExecuteCommand == null)
			{
				// An explore request gives Expedition, and a scavenge request with no derelict
				// modules controller gives ResourceScavenge. Every other request keeps None.
				if (request is PCLogisticRequestExplore)
				{
					AnimationType = EAnimationType.Expedition;
				}
				else if (request is PCLogisticRequestScavenge { } scavengeRequest &&
				         scavengeRequest.GetProviderDerelictModulesController() == null)
				{
					AnimationType = EAnimationType.ResourceScavenge;
				}

				AutoBaseReturn = autoBaseReturn;
				RequestExecuteCommand = GenericFactory.Create<PCLogisticRequestExecuteCommand>(this);
				// Handlers are subscribed before Run so events raised while the command starts
				// already reach this executor.
				RequestExecuteCommand.OnStarted += OnCommandStarted;
				RequestExecuteCommand.OnProgressEvent += OnCommandProgressed;
				RequestExecuteCommand.OnCompletedEvent += OnCommandCompleted;
				RequestExecuteCommand.OnCanceledEvent += OnCommandCanceled;
				RequestExecuteCommand.OnDisposedEvent += OnCommandDisposed;

				// The request learns its executor before the command runs, which lets request code
				// such as exploration finalization call back into ReturnToBase.
				request.SetExecutor(this);
				RequestExecuteCommand.Run(request);
				EventRequestAdded?.Invoke(this);
				ExecutorsManager.InvokeEventNonSerializedExecutorSet(this);
			}
			else
			{
				Debug.LogError("PCLogisticRequestExecutor.ExecuteRequest: current RequestExecuteCommand is not null");
			}
		}

		/// <summary>
		/// Forces the command's progress to its end and then completes through the private
		/// overload. Unlike OnCommandCompleted, this path raises a progress event first and always
		/// returns to base, whatever AutoBaseReturn says.
		/// </summary>
		public void CompleteRequest()
		{
			RequestExecuteCommand.CompleteProgress();
			CompleteRequest(RequestExecuteCommand);
		}

		private void CompleteRequest(PCLogisticRequestExecuteCommand requestExecuteCommand)
		{
			if (RequestExecuteCommand != requestExecuteCommand)
			{
				Debug.LogError("PCLogisticRequestExecutor.OnRequestFinished: RequestExecuteCommand != requestExecuteCommand");
				return;
			}

			// Detaching before the events fire means listeners already see IsExecutingRequest as
			// false.
			DetachFromCommand();
			EventRequestProgressed?.Invoke(this);
			EventRequestCompleted?.Invoke(this);
			WasRequestCompleted = true;
			ReturnToBase();
		}

		public void CancelRequest(PCLogisticRequest request)
		{
			// Cancels only when the given request is the one being run, then walks the citizen
			// home.
			if (RequestExecuteCommand != null && RequestExecuteCommand.GetRequest() == request)
			{
				RequestExecuteCommand.Cancel();
				ReturnToBase();
			}
			else
			{
				Debug.LogWarningFormat($"PCLogisticRequestExecutor.CancelRequest: request[{request}] is not being executed or stored in Executor");
			}
		}

		public string GetRequestDescription(PCLogisticRequest request)
		{
			// For example, an executing resource request with direction ToProvider yields
			// "Transporting " + the resource's icon text + " from Warehouse". Any other direction
			// gives "to Warehouse", and non-resource requests get no icon.
			var description = IsExecutingTargetRequest(request) ? "Transporting " : "Transport ";
			var resourceRequest = request as PCLogisticRequestResource;
			var iconMarker = resourceRequest == null ? "" : resourceRequest.Resource.Asset.TextIconWithName + " ";
			var direction = request.Direction == ELogisticRequestDirection.ToProvider
				? "from Warehouse"
				: "to Warehouse";
			return description + iconMarker + direction;
		}

		private void OnCommandProgressed(int arg1, int arg2)
		{
			EventRequestProgressed?.Invoke(this);
		}

		private void OnCommandCompleted(int obj)
		{
			DetachFromCommand();
			EventRequestCompleted?.Invoke(this);
			WasRequestCompleted = true;
			// Natural completion returns home only when AutoBaseReturn was requested in
			// SetRequest.
			if (AutoBaseReturn)
			{
				ReturnToBase();
			}
		}

		private void OnCommandCanceled()
		{
			DetachFromCommand();
			EventRequestCanceled?.Invoke(this);
		}

		private void OnCommandDisposed(bool obj)
		{
			DetachFromCommand();
			// Once the command is gone, the base is asked to redistribute its queued requests,
			// presumably so other executors can take them.
			if(ExecutorBase != null)
			{
				ExecutorBase.LazyRedistributeQueuedRequests();
			}
		}

		private void OnCommandStarted(PCLogisticRequestExecuteCommand obj)
		{
			EventRequestStarted?.Invoke(this);
		}

		private void DetachFromCommand()
		{
			RequestExecuteCommand.OnStarted -= OnCommandStarted;
			RequestExecuteCommand.OnCompletedEvent -= OnCommandCompleted;
			RequestExecuteCommand.OnCanceledEvent -= OnCommandCanceled;
			RequestExecuteCommand.OnProgressEvent -= OnCommandProgressed;
			RequestExecuteCommand.OnDisposedEvent -= OnCommandDisposed;
			RequestExecuteCommand = null;
		}

		/// <summary>
		/// Tracks return orders so OnDestroy can unhook OnReturnedToBase from them; an order
		/// removes itself from the list when it raises EventDestroyed.
		/// </summary>
		[SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByReturnedToBase = new List<PCCitizenPositionChangeOrder>();
		public void ReturnToBase(float startDelay = 0f)
		{
			// A citizen already parked at the base's own logistic point is released at once.
			// Otherwise a move order is issued, and its completion callback does the release.
			if (!Citizen.PositionManager.AtLogisticPoint ||
			    Citizen.PositionManager.LogisticPoint != ExecutorBase.LogisticPoint)
			{
				var order = GenericFactory.Create<PCCitizenPositionChangeOrder>(CitizenManager.GetState());
				order.Initialize(Citizen, ExecutorBase.LogisticPoint, null, null, onCompleted: OnReturnedToBase);
				AddOrderInvokedByReturnedToBase(order);
				order.AttachExecutorCommand(RequestExecuteCommand);
				// The delay is applied only when positive, so the default of 0 starts the move
				// immediately.
				if (startDelay > 0f) order.PositionManager.PositionChangeCommand.Delay = startDelay;
				order.Execute();
			}
			else
			{
				Release(UnlockActivityOnReturn, false);
			}
		}

		private void AddOrderInvokedByReturnedToBase(PCAbstractPositionChangeOrder order)
		{
			OrdersInvokedByReturnedToBase.Add(order as PCCitizenPositionChangeOrder);
			order.EventDestroyed += RemoveOrderInvokedByReturnedToBase;
		}

		private void RemoveOrderInvokedByReturnedToBase(PCAbstractPositionChangeOrder order)
		{
			OrdersInvokedByReturnedToBase.Remove(order as PCCitizenPositionChangeOrder);
		}

		private void UnbindFromOrdersInvokedByReturnedToBase()
		{
			// Guards against a null list as well as an empty one.
			if (OrdersInvokedByReturnedToBase.IsNullOrEmpty())
			{
				return;
			}

			foreach (var order in OrdersInvokedByReturnedToBase)
			{
				// Unity's boolean check skips orders that were already destroyed.
				if (order)
				{
					order.EventCompleted -= OnReturnedToBase;
					order.EventDestroyed -= RemoveOrderInvokedByReturnedToBase;
				}
			}

			OrdersInvokedByReturnedToBase.Clear();
		}

		private void OnReturnedToBase(PCAbstractPositionChangeOrder positionChangeOrder)
		{
			// The Unity null check on this catches an object that was already destroyed.
			if (!this || WasDisposed)
			{
				Debug.LogError("OnReturnedToBase invoked on destroyed " + this);
				return;
			}

			Release(UnlockActivityOnReturn, false);
		}

		/// <summary>
		/// Citizens working for a moving building instance keep their activity locked on return.
		/// </summary>
		private bool UnlockActivityOnReturn =>
			ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is not PCMovingBuildingInstance;

		public void Release(bool unlockActivity = true, bool removeExecutor = false)
		{
			// Removal is forced when RemoveInBase is set, the base still exists and the citizen
			// stands on the base tile. For example, RemoveInBase true on the base tile removes the
			// citizen from usage slots and the executor from the base. Otherwise the executor is
			// only marked free.
			removeExecutor = removeExecutor || (RemoveInBase && !ExecutorBase.SafeIsUnityNull() && IsInBase);
			if (unlockActivity)
			{
				// Unlocking resets the citizen's walkable terrain to shallow water and available
				// ground.
				Citizen.PositionManager.SetAllowedTerrain(PCDataTilesTuple.EType.ShallowWater |
				                                          PCDataTilesTuple.EType.AvailableGround);
			}

			AutoBaseReturn = false;
			// Any command still attached is force-finalized before listeners hear of the release.
			RequestExecuteCommand?.ForceFinalize();
			EventExecutorRelease?.Invoke(this);
			if (!ExecutorBase.SafeIsUnityNull())
			{
				if (removeExecutor)
				{
					if (ExecutorBase.RelatedWorkforce.GetUsageSlots().ContainsUser(Citizen))
					{
						ExecutorBase.RelatedWorkforce.GetUsageSlots().RemoveSingleUser(Citizen);
					}

					if (ExecutorBase.ContainsExecutor(this))
					{
						// The flag is cleared before removal so a later Release does not try to
						// remove the executor again.
						RemoveInBase = false;
						ExecutorBase.RemoveExecutor(this, false);
					}
				}
				else if (ExecutorBase.ContainsExecutor(this))
				{
					ExecutorBase.SetExecutorAsFree(this);
				}
			}

			if (unlockActivity)
			{
				Citizen.NeedManager.UnlockCurrentActivity();
			}
		}

		public override void OnDestroy()
		{
			WasDisposed = true;
			// WasDisposed is set even when the remaining teardown is skipped.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				// An executor still in the manager's list here was destroyed without Dispose,
				// which is logged as an error along with diagnostic details.
				var wasRemovedByChance = ExecutorsManager.Executors.Contains(this);
				if (wasRemovedByChance)
				{
					Debug.LogError("Executor was removed without dispose");
				}
				if (DESTROY_LOG || wasRemovedByChance)
				{
					Debug.LogWarning("[DEBUG LOG] Executor was destroyed. Citizen: " +
					                 (Citizen != null ? Citizen.ID.ToString() : "null") + " ExecutorBase: " + 
					                 (ExecutorBase != null && ExecutorBase.LogisticPoint != null ? ExecutorBase.LogisticPoint.TilePosIndex.ToString() : "null"));
					if (RequestExecuteCommand != null && RequestExecuteCommand.GetRequest() != null && RequestExecuteCommand.GetRequest().State == ELogisticRequestState.InProgress)
					{
						Debug.LogError("[DEBUG ERROR LOG] Executor was destroyed but request is still in progress!!!");
					}
				}
				
				// Unhooking from pending return orders stops their completion callbacks from
				// reaching this destroyed object.
				UnbindFromOrders();
			}

			base.OnDestroy();
		}

		private void UnbindFromOrders()
		{
			UnbindFromOrdersInvokedByReturnedToBase();
		}
	}
}
