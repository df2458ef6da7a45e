/*
 * Registers a pier in the building manager's shared structure state and creates citizen transfers
 * from it. Transfers live in that shared state, not here, so the departure, arrival and activity
 * queries filter the shared list by source or target pier. The two list properties build a new
 * list on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC
{
	public class PCBuildingFunctionModulePierHandler : PCBuildingFunctionModuleAbstract
    {
		[Inject] private PCBuildingManager BuildingManager;

		public event Action<PCBuildingFunctionModulePierHandlerTransfer> EventNonSerializedTransferInstanceAdded;
		
		public IReadOnlyList<PCBuildingFunctionModulePierHandlerTransfer> ActiveTransfersDeparturesList =>
			BuildingManager.GetState().CreatedStructures.PiersTransfers.Where(p => p.RelatedPierHandler == this).ToList();
		
		
		public IReadOnlyList<PCBuildingFunctionModulePierHandlerTransfer> ActiveTransfersArrivalsList =>
			BuildingManager.GetState().CreatedStructures.PiersTransfers.Where(p => p.TargetPier == this).ToList();

		public override void Initialize(PCBuildingFunctionAbstract rootFunction)
		{
			base.Initialize(rootFunction);

			BuildingManager.GetState().CreatedStructures.AddPier(this);
		}

		/// <summary>
		/// Unregistering is skipped when the manager was never injected.
		/// </summary>
		protected override void OnDestroying()
		{
			if (BuildingManager != null)
			{
				BuildingManager.GetState().CreatedStructures.RemovePier(this);
			}

			base.OnDestroying();
		}

		/// <summary>
		/// Does nothing for an empty list. The transfer registers itself in the shared state during
		/// Initialize, and the event only announces it.
		/// </summary>
		public void CreateTransfer(List<PCCitizen> citizensToTransfer, PCCluster targetCluster)
		{
			if (citizensToTransfer.Count == 0)
			{
				return;
			}
			
			PCBuildingFunctionModulePierHandlerTransfer transfer = GenericFactory.Create<PCBuildingFunctionModulePierHandlerTransfer>(this);
			transfer.Initialize(this, citizensToTransfer, targetCluster);
			
			EventNonSerializedTransferInstanceAdded?.Invoke(transfer);
		}

		public bool HasAnyActiveTransfer => BuildingManager.GetState().CreatedStructures.PiersTransfers
			.Any(p => p.RelatedPierHandler == this || p.TargetPier == this);
    }
}
