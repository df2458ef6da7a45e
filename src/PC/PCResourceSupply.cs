/*
 * Tracks how much of one resource a logistic point holds against a capacity and keeps logistic
 * requests open to fill the gap. Requests are appended to one list, so the first is treated as
 * executing and the last as the waiting one. TryToGenerateRequest either resizes that waiting
 * request or creates, binds and registers a new one through the manager. Stock changes raise
 * events for listeners, and a reserved amount is held apart from the unreserved figure. Initialize
 * must run before use, and Dispose cancels requests before destroying the object; OnDestroy only
 * unbinds requests when Dispose was skipped.
 */
using Newtonsoft.Json;
using PC.Logistics;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCResourceSupply : VMSerializableScriptableObject
	{
		[Inject]
		private readonly IResourceRequestManager ResourceRequestManager;
		[Inject]
		private readonly PCResourceManager ResourceManager;
		[Inject]
		private readonly PCDefaults Defaults;

		[SerializeField]
		private List<PCLogisticRequestResource> _Requests = new List<PCLogisticRequestResource>();
		[SerializeField]
		private PCResourceSupplyManager Manager;

		public PCResource Resource;
		public int SupplyAmount;
		/// <summary>
		/// Amount set aside by Reserve; Unreserve never lets it drop below zero.
		/// </summary>
		[SerializeField]
		private int ReservedValue;
		[field: SerializeField]
		public int SupplyCapacity { get; private set; }

		[field: SerializeField]
		public PCLogisticRequestProvider Provider { get; private set; }
		[field: SerializeField]
		public Dictionary<PCLogisticPoint, float> DistancesToWarehouses { get; private set; }

		public PCLogisticRequestResource WaitingRequest => Requests.LastOrDefault();
		public List<PCLogisticRequestResource> Requests => _Requests;

		[field: SerializeField]
		public PCResourceRecentlyUsedWeightController RecentlyUsedWeightController { get; private set; }

		[field: SerializeField]
		public event Action<PCResourceSupply> EventResourceAdded;
		public event Action<PCLogisticRequest> EventNonSerializedRequestAdded;
		public event Action<ELogisticRequestState> EventNonSerializedRequestStateChanged;
		public event Action EventNonSerializedAnyRequestProgress;
		public event Action EventNonSerializedValueChanged;

		[SerializeField]
		private bool IsDisposed;

		/// <summary>
		/// Can be negative: stock 5 with 8 reserved gives -3.
		/// </summary>
		public int SupplyAmountWithoutReserved => SupplyAmount - ReservedValue;



		/// <summary>
		/// Uses the injected Defaults for the recently-used weight controller, so injection must
		/// have happened first; stock starts at zero and a first request is made only if
		/// generateRequests is set.
		/// </summary>
		public void Initialize(PCLogisticRequestProvider provider, PCResourceSupplyManager manager, PCResource resource, int supplyCapacity,
			bool generateRequests = true)
		{
			IsDisposed = false;
			RecentlyUsedWeightController = GenericFactory.Create<PCResourceRecentlyUsedWeightController>(this)
				.Initialize(Defaults.Data.TransportRecentlyServiced, Defaults.Data.RecentlyServedChangeInterval);

			Provider = provider;
			Manager = manager;
			Resource = resource;
			SupplyCapacity = supplyCapacity;
			SupplyAmount = 0;
			name = string.Format("{0} {1}", Provider.LogisticPoint, Resource.GetId());
			DistancesToWarehouses = new Dictionary<PCLogisticPoint, float>();

			if (generateRequests)
			{
				TryToGenerateRequest();
			}
		}



		public void SetCapacity(int value,
			bool generateRequests = true)
		{
			SupplyCapacity = value;
			if (generateRequests)
			{
				TryToGenerateRequest();
			}
		}

		/// <summary>
		/// With no requests there is nothing to wait for, so Completed is reported.
		/// </summary>
		public ELogisticRequestState GetRequestState()
		{
			if (WaitingRequest)
			{
				return WaitingRequest.State;
			}
			return ELogisticRequestState.Completed;
		}

		//If request case have any request, not only waiting
		public bool TryGetExecutingRequest(out PCLogisticRequestResource requestResource)
		{
			requestResource = null;

			if (Requests.Count > 0)
			{
				requestResource = Requests[0];
				return true;
			}

			return false;
		}



		/// <summary>
		/// Requests are canceled while still bound, so their cancel callbacks can remove them from
		/// the list; IsDisposed is set before DestroyImmediate so OnDestroy skips its fallback and
		/// later TryToGenerateRequest calls do nothing.
		/// </summary>
		public void Dispose()
		{
			CancelAllRequests();

			EventResourceAdded = null;
			EventNonSerializedRequestStateChanged = null;

			SupplyAmount = 0;
			SupplyCapacity = 0;
			Resource = null;
			Manager = null;
			IsDisposed = true;
			DestroyImmediate(this);
		}

		public override void OnDestroy()
		{
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				if (IsDisposed == false)
				{
					// Fallback for destruction without Dispose: requests are only detached, not
					// canceled or removed.
					for (int i = Requests.Count - 1; i >= 0; i--)
					{
						PCLogisticRequestResource requestResource = Requests[i];

						UnbindFromRequest(requestResource);
					}

					Debug.Log(this + " Destroyed without Dispose!");
				}
			}

			base.OnDestroy();
		}

		public void CancelAllRequests()
		{
			// Iterates backward because a successful cancel can raise the canceled event, which
			// removes the request from this list mid-loop.
			for (int i = Requests.Count - 1; i >= 0; i--)
			{
				PCLogisticRequestResource requestResource = Requests[i];

				// A request that refuses cancellation stays in the list but is detached, and its
				// CanBeExecutedFunc now fails.
				if (requestResource.Cancel() == false)
				{
					UnbindFromRequest(requestResource);
				}
			}
		}

		public bool IsFull()
		{
			// Only exact equality counts; stock above capacity, such as 12 of 10, returns false.
			return SupplyAmount == SupplyCapacity;
		}

		public void AddResource(int value, bool generateRequest = true)
		{
			// No clamp to capacity here; EventResourceAdded is what the manager relays as its own
			// added and changed events.
			SupplyAmount += value;
			EventResourceAdded?.Invoke(this);
			EventNonSerializedValueChanged?.Invoke();
			if (generateRequest)
			{
				TryToGenerateRequest();
			}
		}

		public void SubResource(int value)
		{
			// Clamps at zero and, unlike TryGetResource, does not generate a new request.
			SupplyAmount -= value;
			if (SupplyAmount < 0)
			{
				SupplyAmount = 0;
			}
			EventNonSerializedValueChanged?.Invoke();
		}

		public bool TryGetResource(int value)
		{
			// All or nothing against the full amount, ignoring reserved units; a successful take
			// frees room, so a request is regenerated.
			if (SupplyAmount >= value)
			{
				SupplyAmount -= value;
				TryToGenerateRequest();
				EventNonSerializedValueChanged?.Invoke();
				return true;
			}
			return false;
		}

		public void OnRequestStateChangedForSupply()
		{
			EventNonSerializedRequestStateChanged?.Invoke(GetRequestState());
		}

		/// <summary>
		/// Worked example with capacity 10, stock 3 and executing 2: a Waiting last request has its
		/// goal set to 5, otherwise 3 + 2 &lt; 10 creates a new request for 5. Nothing happens when
		/// in-flight amounts alone reach capacity, or after Dispose.
		/// </summary>
		public void TryToGenerateRequest(ERequestConstrain? constarains = null)
		{
			if (IsDisposed)
			{
				return;
			}

			int executingAmount = CalculateExecutingAmount();
			PCLogisticRequestResource requestResource = Requests.LastOrDefault();

			if (executingAmount >= SupplyCapacity)
			{
				return;
			}
			// A Waiting request is resized in place, so only one unstarted request exists at a time.
			// The goal can become zero or negative once stock reaches capacity.
			if (requestResource != null && requestResource.State == ELogisticRequestState.Waiting)
			{
				requestResource.ChangeGoalAmount(SupplyCapacity - SupplyAmount - executingAmount);
			}
			else if (SupplyAmount + executingAmount < SupplyCapacity)
			{
				// The request is added and bound before it is initialized and registered with the
				// provider through the manager.
				PCLogisticRequestResourceToSupply requestResourceToSupply = GenericFactory.Create<PCLogisticRequestResourceToSupply>(ResourceManager.GetState());
				requestResource = requestResourceToSupply;
				AddRequest(requestResource);

				requestResourceToSupply.Initialize(Resource, SupplyCapacity - (SupplyAmount + executingAmount),
					ELogisticRequestDirection.ToProvider, this, constarains);

				Manager.RegisterRequest(requestResource);
				EventNonSerializedRequestAdded?.Invoke(requestResource);
			}
		}

		private void OnAnyRequestUpdatedForResourceSupply(int traveledDistance, int distance)
		{
			EventNonSerializedAnyRequestProgress?.Invoke();
		}

		private void OnRequestCanceled_ResourceSupply(PCLogisticRequest request)
		{
			RemoveRequest(request as PCLogisticRequestResource);
		}

		/// <summary>
		/// Installed as each bound request's CanBeExecutedFunc: execution is allowed only while the
		/// request's resource reports unreserved value above zero.
		/// </summary>
		private bool CanRequestBeExecuted(PCLogisticRequest request)
		{
			return ((PCLogisticRequestResource)request).Resource.GetResourceValueWithoutReserved() > 0;
		}

		/// <summary>
		/// When a request's executor goes away the request is dropped and the shortfall it covered
		/// is requested again.
		/// </summary>
		private void OnRequestExecutorDisposedForResourceSupply(PCLogisticRequest request)
		{
			ClearSupplyRequest(request as PCLogisticRequestResource);
			TryToGenerateRequest();
		}
		private void ClearSupplyRequest(PCLogisticRequestResource requestResource)
		{

			RemoveRequest(requestResource);
		}

		/// <summary>
		/// Sums ExecutingAmount over every request in the list, the waiting one included.
		/// </summary>
		public int CalculateExecutingAmount()
		{
			int executingAmount = 0;

			foreach (PCLogisticRequestResource requestResource in Requests)
			{
				executingAmount += requestResource.ExecutingAmount;
			}

			return executingAmount;
		}

		/// <summary>
		/// Adopts a request created elsewhere, binding its events so it is tracked like generated
		/// ones.
		/// </summary>
		public void AddExecutingRequest(PCLogisticRequestResource request)
		{
			AddRequest(request);
		}


		private void AddRequest(PCLogisticRequestResource request)
		{
			BindToRequest(request);
			Requests.Add(request);
		}

		private void RemoveRequest(PCLogisticRequestResource request)
		{
			UnbindFromRequest(request);
			Requests.Remove(request);
		}

		private void BindToRequest(PCLogisticRequestResource request)
		{
			request.EventRequestStateChanged += OnRequestStateChangedForSupply;
			request.EventRequestCanceled += OnRequestCanceled_ResourceSupply;
			request.EventRequestExecutorDisposed += OnRequestExecutorDisposedForResourceSupply;
			request.EventRequestExecutionProgress += OnAnyRequestUpdatedForResourceSupply;

			request.CanBeExecutedFunc = CanRequestBeExecuted;
		}

		/// <summary>
		/// Swapping CanBeExecutedFunc for a failing check means a detached request that still tries
		/// to run logs an error and is refused.
		/// </summary>
		private void UnbindFromRequest(PCLogisticRequestResource request)
		{
			request.EventRequestStateChanged -= OnRequestStateChangedForSupply;
			request.EventRequestCanceled -= OnRequestCanceled_ResourceSupply;
			request.EventRequestExecutorDisposed -= OnRequestExecutorDisposedForResourceSupply;
			request.EventRequestExecutionProgress -= OnAnyRequestUpdatedForResourceSupply;

			request.CanBeExecutedFunc = FailExecutionBecauseOfRemoveForSupply;
		}
		private bool FailExecutionBecauseOfRemoveForSupply(PCLogisticRequest a)
		{
			Debug.LogError("Trying to execute disposed request!");
			return false;
		}

		public void Reserve(int quantity)
		{
			ReservedValue += quantity;
		}

		public void Unreserve(int quantity)
		{
			ReservedValue -= quantity;
			ReservedValue = Mathf.Max(ReservedValue, 0);
		}
	}
}
