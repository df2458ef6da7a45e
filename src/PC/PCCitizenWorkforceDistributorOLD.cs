/*
 * Holds a serialized workforce assignment status that starts as Assigned. On Initialize it
 * attaches itself to the given root and registers with the update controller to receive PCUpdate
 * calls.
 */
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using Zenject;
using PC.Buildings;
using IXRANEX;

namespace PC
{
	public class PCCitizenWorkforceDistributorOLD : VMSerializableScriptableObject, IUpdatable
	{
		// Injected
		[Inject]
		PCCitizenManager CitizenManager;
		[Inject]
		PCBuildingManager BuildingManager;
		[Inject]
		PCLogisticManager LogisticManager;
		[Inject]
		PCDepositGroupManager DepositGroupManager;
		[Inject]
		PCDefaults Defaults;
		[Inject]
		PCUpdateController UpdateController;

		//Fields/Properties & Variables Declaration
		[SerializeField]
		AssignmentStatus AssignmentState = AssignmentStatus.Assigned;

		//Methods
		public void Initialize(VMRoot root)
		{
			SetParent(root);
			UpdateController.RegisterRuntimeUpdatable(this);
		}

		public void PCUpdate()
		{

		}

		public void RequestWorkforceAssignment()
		{
			
		}

		/// <summary>
		/// The three assignment phases, one of which is stored in AssignmentState.
		/// </summary>
		enum AssignmentStatus
		{
			Requested,
			Assigning,
			Assigned
		}
	}
}
