/*
 * Keeps at most one explore request per exploration point and offers those requests to explorer
 * receivers through the base manager's helpers. RegisterProvider records the point, raises the
 * logistic action count, fires an event and then builds the request. The new request is registered
 * on the point and assigned at once if it can already run. SelectRequest drops a chosen request
 * from the dictionary so it stops being offered, while UnregisterProvider cancels whatever request
 * is still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Logistics;
using PC.TechTree;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCExploreRequestsManager : PCAbstractRequestsManager
	{
		[Inject]
		private PCTechTreeManager TechTreeManager;
		
		[SerializeField]
		private Dictionary<PCLogisticExplorationPoint, PCLogisticRequestExplore> ExploreRequests = new Dictionary<PCLogisticExplorationPoint, PCLogisticRequestExplore>();

		[SerializeField]
		private HashSet<PCLogisticExplorationPoint> ExplorePoints = new HashSet<PCLogisticExplorationPoint>();

		public HashSet<PCLogisticExplorationPoint> GetExplorePoints()
		{
			return ExplorePoints;
		}

		protected override ERequestConstrain AllowedReceivers => ERequestConstrain.Explorer;

		public event Action<PCLogisticExplorationPoint> EventNonSerializedProviderRegistered;
		public event Action<PCLogisticExplorationPoint> EventNonSerializedProviderUnregistered;

		public override bool IgnoreTerrainRestrictions
		{
			// Terrain limits are ignored only once the scavenger swimming perk has been unlocked
			// in the tech tree state.
			get => !TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked();
		}

		protected override bool AllowReachingTargetFromNeighborTiles => false;

        public override void OnDestroy() {
			base.OnDestroy();
			ExploreRequests?.Clear();
			ExplorePoints?.Clear();
			EventNonSerializedProviderRegistered = null;
			EventNonSerializedProviderUnregistered = null;
        }

        public void RegisterProvider(PCLogisticExplorationPoint provider)
		{
			// The counter rises on every call, even for a point that already has a request and so
			// gets no new one.
			LogisticManager.GetState().IncreaseLogisticAction();
			ExplorePoints.Add(provider);
			EventNonSerializedProviderRegistered?.Invoke(provider);
			CreateRequest(provider);
		}

		public void UnregisterProvider(PCLogisticExplorationPoint provider)
		{
			ExplorePoints.Remove(provider);
			// Only a point whose request is still in the dictionary gets its request cancelled,
			// the counter lowered and the unregister event fired. A point whose request was
			// already selected is just removed from the set.
			if (ExploreRequests.TryGetValue(provider, out var request))
			{
				request.Cancel();
				ExploreRequests.Remove(provider);
				LogisticManager.GetState().DecreaseLogisticAction();
				EventNonSerializedProviderUnregistered?.Invoke(provider);
			}
		}

		private void CreateRequest(PCLogisticExplorationPoint provider)
		{
			// Registering the same point twice does not create a second request.
			if (ExploreRequests.ContainsKey(provider))
				return;

			var request = GenericFactory.Create<PCLogisticRequestExplore>(LogisticManager.GetState());
			request.Initialize(provider);

			provider.RequestProvider.RegisterRequest(request);
			ExploreRequests.Add(provider, request);
			// An assignment is tried right away only when the request reports that it can be
			// executed.
			if (request.CanBeExecuted(null))
			{
				TryToAssignRequest(request, null, false);
			}
		}

		public override void SelectRequest(PCLogisticRequest request) {
			// The point stays in ExplorePoints. Only its request leaves the pool used by
			// GetBestRequest and GetAllRequests.
			if (request is PCLogisticRequestExplore exploreRequest && exploreRequest.ExplorationPoint && ExploreRequests.ContainsKey(exploreRequest.ExplorationPoint))
			{
				ExploreRequests.Remove(exploreRequest.ExplorationPoint);
			}
		}

		private PCLogisticRequestExplore GetRequestByProvider(PCLogisticRequestReceiver receiver, KeyValuePair<PCLogisticExplorationPoint, PCLogisticRequestExplore> provider)
		{
			return provider.Value;
		}

		private Vector2Int ProviderTilePosition(KeyValuePair<PCLogisticExplorationPoint, PCLogisticRequestExplore> provider) => provider.Key.TilePosIndex;

		private IEnumerable<PCLogisticRequestExplore> SelectRequestFromCollection(PCLogisticRequestReceiver receiver, IEnumerable<KeyValuePair<PCLogisticExplorationPoint, PCLogisticRequestExplore>> collection)
		{
			return collection.Select(item => item.Value);
		}

		protected override PCLogisticRequest GetBestRequest(PCLogisticRequestReceiver receiver)
		{
			// The three delegates let the base weighting read each entry's tile position and
			// request from the dictionary.
			return GetBestRequestsByWeight(ExploreRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}

		public override IEnumerable<PCLogisticRequest> GetAllRequestForReceiver(PCLogisticRequestReceiver receiver)
		{
			return GetAllRequestForReceiver(ExploreRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}

		public override IEnumerable<PCLogisticRequest> GetAllRequests()
		{
			return ExploreRequests.Select(entry => entry.Value);
		}

		public void TestExplore(Vector2Int coords)
		{
			GenericFactory.Create<PCLogisticExplorationPoint>().Initialize(coords);
		}
	}
}
