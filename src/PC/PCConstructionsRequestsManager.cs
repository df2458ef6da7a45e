/*
 * Keeps one list of builder requests per construction or deconstruction site and offers them only
 * to builder receivers. OnInitialize subscribes to the building manager's command events, and each
 * created command that is a requests provider gets its own run, finish, cancel and uncancel
 * handlers. Requests are created while construction is running and the site's primary workforce
 * has free slots, and waiting executors are handed to them at once. Finishing, cancelling or
 * disposing a site removes its handlers, then cancels and drops its requests. The base class picks
 * and filters requests through the position and selection delegates passed to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCConstructionsRequestsManager : PCAbstractRequestsManager
	{

		/// <summary>
		/// Provider to its open builder requests, in creation order; requests are appended at the
		/// end and GetRequestByProvider always offers the first one.
		/// </summary>
		[SerializeField] Dictionary<IPCConstructionRequestsProvider,LinkedList<PCLogisticRequestConstruction>> ConstructionsRequests = new Dictionary<IPCConstructionRequestsProvider, LinkedList<PCLogisticRequestConstruction>>();
		[Inject] PCBuildingManager BuildingManager;


		protected override Logistics.ERequestConstrain AllowedReceivers => Logistics.ERequestConstrain.Builder;

		protected override void OnInitialize()
		{
			// The four subscriptions here are removed in OnDestroy, so the two lists must stay in
			// step.
			BuildingManager.GetState().EventConstructionCommandCreated += RegisterConstructionCommand;
			BuildingManager.GetState().EventConstructionCommandDisposed += UnregisterConstructionCommand;
			BuildingManager.GetState().EventDeconstructionCommandCreated += RegisterDeconstructionCommand;
			BuildingManager.GetState().EventDeconstructionCommandDisposed += UnregisterDeconstructionCommand;
		}
		
		private void RegisterConstructionCommand(PCConstructionCommand constructionCommand)
		{
			RegisterConstructionStructure(constructionCommand);
		}
		
		private void RegisterDeconstructionCommand(PCDeconstructionCommand deconstructionCommand)
		{
			RegisterConstructionStructure(deconstructionCommand);
		}
		
		private void RegisterConstructionStructure(PCStructureContent structureContent)
		{
			if(structureContent is IPCConstructionRequestsProvider provider)
			{
				RegisterConstructionProvider(provider);
			}
		}
		
		private void RegisterConstructionProvider(IPCConstructionRequestsProvider provider)
		{
			provider.EventConstructionRunned += OnConstructionRunned;
			provider.EventConstructionFinished += UnregisterConstructionProvider;
			provider.EventConstructionCanceled += UnregisterConstructionProvider;
			// Removing before adding keeps the uncancel handler attached once even if a provider
			// is registered again, for example after being uncancelled.
			provider.EventConstructionUncanceled -= RegisterConstructionProvider;
			provider.EventConstructionUncanceled += RegisterConstructionProvider;
			// Creates requests now, or defers until the construction runs if it is not running
			// yet.
			CreateBuildersRequest(provider);
		}
		
		private void UnregisterConstructionCommand(PCConstructionCommand constructionCommand)
		{
			UnregisterConstructionStructure(constructionCommand);
		}
		
		private void UnregisterDeconstructionCommand(PCDeconstructionCommand deconstructionCommand)
		{
			UnregisterConstructionStructure(deconstructionCommand);
		}
		
		private void UnregisterConstructionStructure(PCStructureContent structureContent)
		{
			if(structureContent is IPCConstructionRequestsProvider provider)
			{
				UnregisterConstructionProvider(provider);
			}
		}
		
		private void UnregisterConstructionProvider(IPCConstructionRequestsProvider provider)
		{
			provider.EventConstructionRunned -= OnConstructionRunned;
			provider.EventConstructionFinished -= UnregisterConstructionProvider;
			provider.EventConstructionCanceled -= UnregisterConstructionProvider;
			// The citizen-removed handler is only attached in OnConstructionRunned, so it is
			// detached here when the provider is an IWorkforceProvider.
			PCCitizenWorkforce workforce = (provider as IWorkforceProvider)?.GetPrimaryWorkforce();
			if (workforce)
			{
				workforce.EventCitizenRemoved -= OnUserRemovedFromProviderSlots;
			}
			// CreateBuildersRequest may have left itself attached to a provider that never started
			// running; this drops that pending hook.
			provider.EventConstructionRunned -= CreateBuildersRequest;
			RemoveRequests(provider);
		}

		/// <summary>
		/// Runs each time a construction starts and attaches OnUserRemovedFromProviderSlots to the
		/// workforce of the structure at the provider's logistic point. Every broken link in that
		/// chain is logged and skips the attachment, so vacated slots are then not refilled.
		/// </summary>
		private void OnConstructionRunned(IPCConstructionRequestsProvider provider)
		{
			if (provider == null)
			{
				Debug.LogError("OnConstructionRunned() no provider!");
				return;
			}
			if (!provider.ConstructionRequestProvider)
			{
				Debug.LogError("OnConstructionRunned() no ConstructionRequestProvider!");
				return;
			}
			if (!provider.ConstructionRequestProvider.LogisticPoint)
			{
				Debug.LogError("OnConstructionRunned() no LogisticPoint!");
				return;
			}
			if (!provider.ConstructionRequestProvider.LogisticPoint.StructureInstance)
			{
				Debug.LogError("OnConstructionRunned() no StructureInstance!");
				return;
			}
			if (!(provider.ConstructionRequestProvider.LogisticPoint.StructureInstance.GetStructureContent() is IWorkforceProvider))
			{
				Debug.LogError("OnConstructionRunned() no StructureInstance!");
				return;
			}
			(provider.ConstructionRequestProvider.LogisticPoint.StructureInstance.GetStructureContent() as IWorkforceProvider).GetPrimaryWorkforce().EventCitizenRemoved += OnUserRemovedFromProviderSlots;
		}

		/// <summary>
		/// A citizen leaving a builder slot frees a slot, so requests are topped up for the
		/// construction provider of that workforce's structure.
		/// </summary>
		private void OnUserRemovedFromProviderSlots(PCCitizenWorkforce workforce, PCCitizen user)
		{
			CreateBuildersRequest(workforce.GetWorkforceProvider().LogisticPoint.StructureInstance.GetStructureContent() as IPCConstructionRequestsProvider);
		}
		
		/// <summary>
		/// Tops up a provider's request list to match free builder slots and tries to assign only
		/// the newly added requests. For example, 3 free slots and 1 existing request create 2
		/// more; if existing requests already match or exceed the free slots, none are created.
		/// </summary>
		private void CreateBuildersRequest(IPCConstructionRequestsProvider provider)
		{
			if (provider == null)
			{
				return;
			}
			// Detaching first keeps at most one deferred subscription, whichever branch is taken
			// below.
			provider.EventConstructionRunned -= CreateBuildersRequest;
			if (!provider.IsConstructionRunning)
			{
				provider.EventConstructionRunned += CreateBuildersRequest;
				return;
			}
			// Assumes the structure content is an IWorkforceProvider; zero free slots means
			// nothing to request.
			int citizensCountToResolve = (provider.ConstructionRequestProvider.LogisticPoint.StructureInstance.GetStructureContent() as IWorkforceProvider).GetPrimaryWorkforce().GetFreeSlotsCount();
			if (citizensCountToResolve == 0)
			{
				return;
			}
			if (!ConstructionsRequests.TryGetValue(provider, out LinkedList<PCLogisticRequestConstruction> requestList))
			{
				requestList = new LinkedList<PCLogisticRequestConstruction>();
				ConstructionsRequests.Add(provider, requestList);
			}
			citizensCountToResolve -= requestList.Count;
			// The last node before appending marks where the new requests begin.
			LinkedListNode<PCLogisticRequestConstruction> requestNode = requestList.Last;
			for(int i = 0; i < citizensCountToResolve; i++)
			{
				PCLogisticRequestConstruction request = GenericFactory.Create<PCLogisticRequestConstruction>(LogisticManager.GetState());
				request.Initialize();
				provider.ConstructionRequestProvider.RegisterRequest(request);
				requestList.AddLast(request);
			}
			// Advances to the first newly appended node, or to First when the list started empty;
			// with nothing appended this is null and the loop is skipped.
			requestNode = requestNode != null ? requestNode.Next : requestList.First;
			Logistics.IPCLogisitcRequestWaitingExecutorsQueueProvider executorsQueueProvider = provider.ConstructionRequestProvider.LogisticPoint.StructureInstance.GetStructureContent() as Logistics.IPCLogisitcRequestWaitingExecutorsQueueProvider;
			// The next node is stored before assignment, so it is read before the current request
			// is handed to TryToAssignRequest.
			while (requestNode != null)
			{
				LinkedListNode<PCLogisticRequestConstruction> requestNodeToResolve = requestNode;
				requestNode = requestNode.Next;
				// Takes a ready executor from the structure's waiting queue if the structure has
				// one; otherwise executor stays null and CanBeExecuted is called with null.
				Logistics.PCLogisticRequestExecutor executor = executorsQueueProvider?.WaitingExecutorsQueue.TakeReadyExecutor();
				if (executor != null)
				{
					// The executor is moved to the request's logistic point before the
					// executability check.
					executor.Citizen.PositionManager.SetNewPosition(requestNodeToResolve.Value.GetProvider().LogisticPoint);
				}
				if (requestNodeToResolve.Value.CanBeExecuted(executor))
				{
					if(!TryToAssignRequest(requestNodeToResolve.Value, executor, true))
					{
						// The first failed assignment stops the loop, leaving the remaining new
						// requests for later selection.
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Cancels every open request of the provider and then forgets the provider; a provider
		/// with no entry is ignored.
		/// </summary>
		private void RemoveRequests(IPCConstructionRequestsProvider provider)
		{
			if(ConstructionsRequests.TryGetValue(provider, out LinkedList<PCLogisticRequestConstruction> requests))
			{
				foreach(PCLogisticRequestConstruction request in requests)
				{
					request.Cancel();
				}
				ConstructionsRequests.Remove(provider);
			}
		}

		public override void SelectRequest(Logistics.PCLogisticRequest request)
		{
			if(request is PCLogisticRequestConstruction constructionRequest)
			{
				// The dictionary key is found through the request's logistic point structure
				// rather than stored on the request, so the selected request is matched to its own
				// provider's list.
				SelectAndPrepareItemFromRequestsDictionary<IPCConstructionRequestsProvider,PCLogisticRequestConstruction>(request.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() as IPCConstructionRequestsProvider,constructionRequest, ConstructionsRequests);
			}
		}
		
		private PCLogisticRequestConstruction GetRequestByProvider(Logistics.PCLogisticRequestReceiver receiver, KeyValuePair<IPCConstructionRequestsProvider,LinkedList<PCLogisticRequestConstruction>> provider)
		{
			// Assumes a non-empty list; the oldest request of the provider is the one offered.
			return provider.Value.First.Value;
		}

		private Vector2Int ProviderTilePosition(KeyValuePair<IPCConstructionRequestsProvider, LinkedList<PCLogisticRequestConstruction>> provider)
		{
			return provider.Key.LogisticPriority.RelatedLogisticPoint.TilePosIndex;
		}
		
		private IEnumerable<PCLogisticRequestConstruction> SelectRequestFromCollection(Logistics.PCLogisticRequestReceiver receiver, IEnumerable<KeyValuePair<IPCConstructionRequestsProvider, LinkedList<PCLogisticRequestConstruction>>> collection)
		{
			return collection.SelectMany(item => item.Value);
		}

		protected override Logistics.PCLogisticRequest GetBestRequest(Logistics.PCLogisticRequestReceiver receiver)
		{
			return GetBestRequestsByWeight(ConstructionsRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}
		
		public override IEnumerable<Logistics.PCLogisticRequest> GetAllRequestForReceiver(Logistics.PCLogisticRequestReceiver receiver)
		{
			return GetAllRequestForReceiver(ConstructionsRequests, receiver, ProviderTilePosition, GetRequestByProvider, SelectRequestFromCollection);
		}
		
		public override IEnumerable<Logistics.PCLogisticRequest> GetAllRequests()
		{
			return ConstructionsRequests.SelectMany(entry => entry.Value);
		}
		
		/// <summary>
		/// A receiver limited to dedicated builder providers accepts only requests whose
		/// structure's dedicated workforce is its own; any other receiver rejects requests from
		/// structures with a dedicated workforce. A moving building's workforce accepts only
		/// requests from its own construction or deconstruction command, and all other receivers
		/// reject a construction provider that is packing.
		/// </summary>
		protected override bool IsReceiverMeetsRequestRequirements(Logistics.PCLogisticRequestReceiver receiver, Logistics.PCLogisticRequest request)
		{
			if (!base.IsReceiverMeetsRequestRequirements(receiver, request))
			{
				return false;
			}
			PCCitizenWorkforce dedicatedWorkforce = (request.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() as IPCDedicatedCitizenWorkforceProvider)?.DedicatedWorkforce;
			bool isDesignatedRequest = receiver.WorksOnlyWithDedicatedProviders.Contains(Logistics.ERequestConstrain.Builder);
			if(!isDesignatedRequest && dedicatedWorkforce != null ||
				isDesignatedRequest && dedicatedWorkforce != receiver.RelatedWorkforce)
			{
				return false;
			}
			if (receiver.RelatedWorkforce.GetWorkforceProvider() is PCMovingBuildingInstance instance)
			{
				return instance.ConstructionCommand != null && request.GetProvider() == instance.ConstructionCommand.ConstructionRequestProvider ||
				 instance.DeconstructionCommand != null && request.GetProvider() == instance.DeconstructionCommand.ConstructionRequestProvider;
			}
			return !(request.GetProvider().LogisticPoint.StructureInstance.GetStructureContent() is IPCConstructionRequestsProvider constructionRequestProvider) || !constructionRequestProvider.IsPackingProcess;
		}
		
		public override void OnDestroy()
		{
			// Unsubscribing is skipped when the game controller disallows OnDestroy work or the
			// building manager or its state is gone.
			if (PCGameController.CanExecuteOnDestroyMethod(this) && BuildingManager && BuildingManager.GetState())
			{
				BuildingManager.GetState().EventConstructionCommandCreated -= RegisterConstructionCommand;
				BuildingManager.GetState().EventConstructionCommandDisposed -= UnregisterConstructionCommand;
				BuildingManager.GetState().EventDeconstructionCommandCreated -= RegisterDeconstructionCommand;
				BuildingManager.GetState().EventDeconstructionCommandDisposed -= UnregisterDeconstructionCommand;
			}
			base.OnDestroy();
			ConstructionsRequests?.Clear();
		}
	}
}
