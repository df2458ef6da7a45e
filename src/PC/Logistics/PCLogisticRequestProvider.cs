/*
 * Holds the logistic requests raised at one logistic point and reports them to the logistic and
 * resource-request managers. Each registered request is bound so that completion, cancellation or
 * executor disposal removes it from the list. The provider is unregistered as a request holder
 * once the list empties. Listeners are notified through EventNonSerializedStateChanged on every
 * change. OnDestroy unregisters from both managers and unbinds from every remaining request.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC.Logistics
{
	public class PCLogisticRequestProvider : VMSerializableScriptableObject, ILogisticPoint
	{
		[field: SerializeField] public event System.Action<PCLogisticRequest> RequestAdded;
		public event System.Action<PCLogisticRequestProvider> EventNonSerializedStateChanged;
		
		[SerializeField] private PCLogisticPoint _LogisticPoint;
		[System.NonSerialized] private PCLogisticRequestExecutor CurrentMinimalExecutor;
		[Inject] private IResourceRequestManager ResourceRequestManager;
		[Inject] public PCLogisticManager LogisticManager;

		public PCLogisticPoint LogisticPoint => _LogisticPoint;
		[SerializeField] private List<PCLogisticRequest> _Requests = new List<PCLogisticRequest>();
		public IReadOnlyList<PCLogisticRequest> Requests => _Requests;
		[field: SerializeField] public ERequestConstrain RequestsConstrains { get; private set; }
		[System.NonSerialized] private int CurrentMinimalExecutorValue = int.MaxValue;
		
		/// <summary>
		/// Passing registerProvider false skips resource-manager registration, which
		/// RegisterProvider can do later. The logistic manager is always told.
		/// </summary>
		public virtual void Initialize(PCLogisticPoint logisticPoint, ERequestConstrain requestConstrain, bool registerProvider = true)
		{
			_LogisticPoint = logisticPoint;
			name = logisticPoint.ToString();
			LogisticManager.AddRequestProvider(this);
			if (registerProvider)
			{
				RegisterProvider();
			}

			SetRequestsConstrains(requestConstrain);
		}

		public void RegisterProvider()
		{
			ResourceRequestManager.RegisterProvider(this);
		}

		public void SetRequestsConstrains(ERequestConstrain requestsConstrains)
		{
			RequestsConstrains = requestsConstrains;
		}

		public override void OnDestroy()
		{
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				LogisticManager.RemoveRequestProvider(this);
				ResourceRequestManager.UnregisterProvider(this);
				UnbindFromAllRequests();
				_Requests.Clear();
			}
			base.OnDestroy();
		}

		public virtual void OnHeapResourcesChanged()
		{
			EventNonSerializedStateChanged?.Invoke(this);
		}

		public void RegisterRequest(PCLogisticRequest request)
		{
			// RegisterProviderWithRequest runs for every added request. The matching unregister
			// happens only when the last request leaves.
			BindToRequest(request);
			_Requests.Add(request);
			ResourceRequestManager.RegisterProviderWithRequest(this);
			request.SetProvider(this);
			RequestAdded?.Invoke(request);
			EventNonSerializedStateChanged?.Invoke(this);
		}

		/// <summary>
		/// Completion, cancellation and executor disposal all end here, so the request leaves the
		/// list whichever way it ends.
		/// </summary>
		private void OnRequestCompletedForProvider(PCLogisticRequest request)
		{
			UnbindFromRequest(request);
			_Requests.Remove(request);
			if (_Requests.Count == 0)
			{
				ResourceRequestManager.UnregisterProviderWithRequest(this);
			}
			EventNonSerializedStateChanged?.Invoke(this);
		}

		private void BindToRequest(PCLogisticRequest request)
		{
			request.EventRequestCompleted += OnRequestCompletedForProvider;
			request.EventRequestCanceled += OnRequestCompletedForProvider;
			request.EventRequestExecutorDisposed += OnRequestCompletedForProvider;
		}

		public void UnbindFromAllRequests()
		{
			// Only event subscriptions are removed here; the list itself is cleared separately in
			// OnDestroy.
			for (int i = Requests.Count - 1; i >= 0; i--)
			{
				var request = Requests[i];
				UnbindFromRequest(request);
			}
		}

		private void UnbindFromRequest(PCLogisticRequest request)
		{
			request.EventRequestCompleted -= OnRequestCompletedForProvider;
			request.EventRequestCanceled -= OnRequestCompletedForProvider;
			request.EventRequestExecutorDisposed -= OnRequestCompletedForProvider;
		}

		protected override void HandleDeserialization(StreamingContext context)
		{
			base.HandleDeserialization(context);
			lock (_Requests)
			{
				// Null entries left after deserialization are dropped, and a single error is
				// logged if any were found.
				if (_Requests.RemoveAll(r => r == null) > 0)
				{
					lock (Debug.unityLogger)
					{
						Debug.LogError(GameObjectName + " HandleDeserialization - Requests has nulls");
					}
				}
			}
		}
	}
}
