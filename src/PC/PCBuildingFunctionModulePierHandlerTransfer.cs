/*
 * Moves a group of citizens from one pier to another. Initialize registers the transfer, picks the
 * target pier, holds the citizens and listens to the source building's usage slots. Each listed
 * citizen that becomes an active user there moves from the incoming set to the ready set. When
 * none remain incoming, the listener is removed and a transport instance is created.
 * CompleteTransfer places the citizens at the target pier, adds them to the target cluster, then
 * unregisters and destroys the transfer.
 */
using PC.Citizens;
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Notifications;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC
{
	public class PCBuildingFunctionModulePierHandlerTransfer : IXRANEX.VMSerializableScriptableObject
	{
		[Inject] private PCBuildingManager BuildingManager;
		[Inject] private INotificationManager NotificationManger;
		[Inject] private PCDefaults Defaults;
		

		[field: SerializeField] public PCBuildingFunctionModulePierHandler RelatedPierHandler { get; private set; }
		[field: SerializeField] public PCBuildingFunctionModuleCitizensHolder TransferCitizenHolder { get; private set; }
		
		[SerializeField] private PCCluster TargetCluster;
		public PCCluster ProvideTargetCluster => TargetCluster;

        [field: SerializeField] public PCBuildingFunctionModulePierHandler TargetPier { get; private set; }
        [field: SerializeField] public PCPierTransportInstance TransportInstance { get; private set; }
		
		public event Action<PCBuildingFunctionModulePierHandlerTransfer> EventNonSerializedTransferRemoved;


        /// <summary>
        /// Citizens still on their way to the source pier; transport starts only when this set is
        /// empty.
        /// </summary>
        [SerializeField] private HashSet<PCCitizen> IncomingCitizens;
		public IReadOnlyCollection<PCCitizen> ProvideIncomingCitizens => IncomingCitizens;
		public event Action EventNonSerializedCitizensReadyToTransferChanged;
		
		[SerializeField] private HashSet<PCCitizen> CitizensReadyToTransport;
        public IReadOnlyCollection<PCCitizen> ProvideCitizensReadyToTransport => CitizensReadyToTransport;

		/// <summary>
		/// Citizens are flagged as travelers and their needs are frozen until CompleteTransfer. The
		/// holder is sized to the list count. The target pier is the best fit for the cluster,
		/// measured from the source pier's logistic tile.
		/// </summary>
		public void Initialize(PCBuildingFunctionModulePierHandler relatedHandler, List<PCCitizen> citizensToTransfer, PCCluster targetCluster)
		{
			RelatedPierHandler = relatedHandler;
			TargetCluster = targetCluster;
			IncomingCitizens = new HashSet<PCCitizen>(citizensToTransfer);
			CitizensReadyToTransport = new HashSet<PCCitizen>();
			
			BuildingManager.GetState().CreatedStructures.AddPierTransfer(this);

			RelatedPierHandler.RootFunction.BuildingInstance.GetUsageSlots().EventUserAddedAsActive += OnUserAddedAsActive;

			TargetPier = BuildingManager.GetState().CreatedStructures.GetBestFittingPier(targetCluster, relatedHandler.RootFunction.BuildingInstance.LogisticPoint.Tile);

			TransferCitizenHolder = GenericFactory.Create<PCBuildingFunctionModuleCitizensHolder>(this);
			TransferCitizenHolder.Initialize( RelatedPierHandler.RootFunction, citizensToTransfer.Count, true );

			foreach ( PCCitizen citizen in citizensToTransfer )
			{
				citizen.IsTraveler = true;
				citizen.NeedManager.DisableNeedsChange = true;
				TransferCitizenHolder.AddCitizen( citizen );
			}
		}

		/// <summary>
		/// Remove returns false for users outside this transfer, so other citizens using the
		/// building, or a repeat event for the same citizen, are ignored.
		/// </summary>
		private void OnUserAddedAsActive(PCStructureContentUsageSlots slots, PCCitizen citizen)
		{
			if (!IncomingCitizens.Remove(citizen))
			{
				return;
			}
			
			CitizensReadyToTransport.Add(citizen);
			EventNonSerializedCitizensReadyToTransferChanged?.Invoke();

			TryToStartTransport();
		}

		private void TryToStartTransport()
		{
			if (IncomingCitizens.Count != 0)
			{
				return;
			}

			// Unhooking first stops later users of the building from reaching this transfer.
			RelatedPierHandler.RootFunction.BuildingInstance.GetUsageSlots().EventUserAddedAsActive -= OnUserAddedAsActive;

			TransportInstance = GenericFactory.Create<PCPierTransportInstance>(this).Initialize(this);
			TransferCitizenHolder.RemoveAllCitizens();
			EventNonSerializedPierInstanceCreated?.Invoke();
        }

		/// <summary>
		/// Needs resume on arrival. A missing target cluster is replaced by the target pier's
		/// cluster before the notification and the citizen move read it. The transfer is destroyed
		/// last, so the object must not be used after this call.
		/// </summary>
		public void CompleteTransfer()
		{
			foreach (PCCitizen citizen in CitizensReadyToTransport)
			{
				citizen.PositionManager.SetNewPosition(TargetPier.RootFunction.BuildingInstance.LogisticPoint);
				citizen.NeedManager.DisableNeedsChange = false;
			}

			if (TargetCluster.SafeIsUnityNull())
			{
				TargetCluster =  TargetPier.RootFunction.BuildingInstance.ClusterInfo.Cluster;
			}
			
			Notification_SendTravelersTransferEnded(CitizensReadyToTransport.Count, RelatedPierHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster.GetClusterName(), TargetCluster);
			
			TargetCluster.ClusterCitizenManager.AddCitizens(CitizensReadyToTransport, "Move");
			BuildingManager.GetState().CreatedStructures.RemovePierTransfer(this);
			
			EventNonSerializedTransferRemoved?.Invoke(this);
			
			IXRANEX.VMScriptableObject.DestroyImmediate(this);
		}
		
		public event Action EventNonSerializedPierInstanceCreated;

		public bool ContainsIncomingCitizen(PCCitizen citizen)
		{
			return IncomingCitizens.Contains(citizen);
		}

		/// <summary>
		/// The placeholders carry the count and both cluster names. The log is low priority, with
		/// the destination cluster as its source.
		/// </summary>
		private void Notification_SendTravelersTransferEnded(int count, string sourceName, PCCluster destination)
		{
			var notification = NotificationManger.CreateNotificationObject<PCNotificationLog>(
					                                     LocalizationStaticKeys.LOGS_Log_TransferEnded,
					                                     Defaults.CommonVisualDefinition.CitizenIcon,
					                                     ENotificationType.TravelersTransferEnded,
					                                     new()
					                                     {
						                                     {"TotalCount", count.ToString()},
						                                     {"District1", sourceName},
						                                     {"District2", destination.GetClusterName()},
					                                     })
			                                     .AsLow()
			                                     .SetSource(destination);
			
			NotificationManger.SendLog(notification);
		}
	}
}
