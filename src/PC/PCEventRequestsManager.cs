/*
 * Keeps at most one logistic event request per event provider and offers these requests only to
 * event receivers. A request is created and registered when a provider is registered and is
 * offered at once to assignment without an executor if it can already run. Selecting a request
 * removes its provider entry, while unregistering also cancels the request. Receivers may ignore
 * terrain restrictions once the scavenger swimming perk is unlocked.
 */
using System.Collections.Generic;
using System.Linq;
using PC.TechTree;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCEventRequestsManager : PCAbstractRequestsManager
	{
		[SerializeField] Dictionary<IPCLogisticRequestEventProvider,Logistics.PCLogisticRequestEvent> EventRequests = new Dictionary<IPCLogisticRequestEventProvider, Logistics.PCLogisticRequestEvent>();
		[Inject] PCTechTreeManager TechTreeManager;

		public Dictionary<IPCLogisticRequestEventProvider,Logistics.PCLogisticRequestEvent> GetProvidersAndRequestsDictionary() => EventRequests;

		protected override Logistics.ERequestConstrain AllowedReceivers => Logistics.ERequestConstrain.Event;

		/// <summary>
		/// True when the perk is unlocked, letting receivers of these requests ignore terrain
		/// restrictions.
		/// </summary>
		public override bool IgnoreTerrainRestrictions => !TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked();

		public override void OnDestroy()
		{
			base.OnDestroy();
			EventRequests?.Clear();
		}

		/// <summary>
		/// Registering an already present provider does nothing, because CreateRequest returns
		/// early for a known key.
		/// </summary>
		public void RegisterProvider(IPCLogisticRequestEventProvider provider)
		{
			CreateRequest(provider);
		}
		
		public void UnregisterProvider(IPCLogisticRequestEventProvider provider)
		{
			if(EventRequests.TryGetValue(provider, out Logistics.PCLogisticRequestEvent request))
			{
				request.Cancel();
				EventRequests.Remove(provider);
			}
		}
		
		private void CreateRequest(IPCLogisticRequestEventProvider provider)
		{
			// Prevents a second request for a provider that still holds one.
			if (EventRequests.ContainsKey(provider))
			{
				return;
			}
			Logistics.PCLogisticRequestEvent request = GenericFactory.Create<Logistics.PCLogisticRequestEvent>(LogisticManager.GetState());
			request.Initialize(provider);
			provider.RequestProvider.RegisterRequest(request);
			EventRequests.Add(provider, request);
			// Assignment is attempted right away with a null executor; if it cannot run now, the
			// request stays in the dictionary until selected.
			if(request.CanBeExecuted(null))
			{
				TryToAssignRequest(request, null, false);
			}
		}

		/// <summary>
		/// Drops the provider entry without cancelling, so the selected request is no longer
		/// offered and a later RegisterProvider for the same provider creates a new one.
		/// </summary>
		public override void SelectRequest(Logistics.PCLogisticRequest request)
		{
			if(request is Logistics.PCLogisticRequestEvent eventRequest && eventRequest.EventProvider != null)
			{
				EventRequests.Remove(eventRequest.EventProvider);
			}
		}
		
		private Logistics.PCLogisticRequestEvent GetRequestByProvider(Logistics.PCLogisticRequestReceiver receiver, KeyValuePair<IPCLogisticRequestEventProvider, Logistics.PCLogisticRequestEvent> provider)
		{
			return provider.Value;
		}

		private Vector2Int ProviderTilePosition(KeyValuePair<IPCLogisticRequestEventProvider, Logistics.PCLogisticRequestEvent> provider)
		{
			return provider.Key.RequestProvider.LogisticPoint.TilePosIndex;
		}
		
		private IEnumerable<Logistics.PCLogisticRequestEvent> SelectRequestFromCollection(Logistics.PCLogisticRequestReceiver receiver, IEnumerable<KeyValuePair<IPCLogisticRequestEventProvider, Logistics.PCLogisticRequestEvent>> collection)
		{
			return collection.Select(item => item.Value);
		}

		protected override Logistics.PCLogisticRequest GetBestRequest(Logistics.PCLogisticRequestReceiver receiver)
		{
			return GetBestRequestsByWeight(EventRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}
		
		public override IEnumerable<Logistics.PCLogisticRequest> GetAllRequestForReceiver(Logistics.PCLogisticRequestReceiver receiver)
		{
			return GetAllRequestForReceiver(EventRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}
		
		public override IEnumerable<Logistics.PCLogisticRequest> GetAllRequests()
		{
			return EventRequests.Select(entry => entry.Value);
		}
	}
}
