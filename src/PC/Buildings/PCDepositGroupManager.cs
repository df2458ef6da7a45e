/*
 * Tracks deposit groups in runtime state and answers whether a building or deposit is covered by
 * one. Groups register and unregister directly on that state. The request check matches a logistic
 * receiver's dedicated-provider needs against each group's workforce, and removing null groups
 * releases one logistic action per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using Zenject;

namespace PC.Buildings
{
	[CreateAssetMenu(fileName = "PCDepositGroupManager", menuName = "PC/Deposit Group Manager")]
	public class PCDepositGroupManager : PCManagerWithState<DepositGroupManagerState>, IDepositGroupManager
	{
		[Inject]
		PCLogisticManager LogisticManager;
		
		public IReadOnlyCollection<IDepositGroup> Groups => RuntimeState.Groups;

		public PCDepositGroupManager Initialize()
		{
			return this;
		}

		public void RegisterGroup(IDepositGroup group) => RuntimeState.RegisterGroup(group);
		
		public void UnregisterGroup(IDepositGroup group) => RuntimeState.UnregisterGroup(group);

		public bool IsInAnyGroup(PCBuildingInstance building) => RuntimeState.Groups.Any(g => g.SelectedBuildings.Contains(building));

		public bool AnyGroupMeetsRequestReceiverRequirements(PCResourceDepositInstance depositInstance, PCLogisticRequestReceiver receiver)
		{
			bool worksWithScavenger = false;
			bool checkedIsWorkWithScavenger = false;
			bool CheckGroup(IDepositGroup group)
			{
				var isGroupWithDedicateProvider = group.DedicatedWorkforce;
				
				// && binds before ||. A group without dedicated workforce passes only for
				// receivers not limited to scavenger providers, and a group with one passes only
				// when it is the receiver's own workforce and the receiver is so limited. The
				// deposit must also be in the group.
				var pass = isGroupWithDedicateProvider == false && CheckIsWorkWithScavenger() == false || isGroupWithDedicateProvider && group.DedicatedWorkforce == receiver.RelatedWorkforce && CheckIsWorkWithScavenger();
				
				return pass && group.DepositInstances.Contains(depositInstance);
			}

			bool CheckIsWorkWithScavenger()
			{
				// The receiver's constraint is read once and reused for all later groups.
				if(checkedIsWorkWithScavenger == false)
				{
					checkedIsWorkWithScavenger = true;
					worksWithScavenger = receiver.WorksOnlyWithDedicatedProviders.Contains(ERequestConstrain.Scavenger);
				}

				return worksWithScavenger;
			}
			
			foreach (var group in RuntimeState.Groups)
			{
				if(CheckGroup(group))
					return true;
			}

			return false;
		}
		
		public void ClearNullGroups()
		{
			var removedGroups = RuntimeState.Groups.RemoveWhere(g => g == null);
			// One logistic action is decreased per removed group; for example, two null groups
			// give two decreases.
			for (var i = 0; i < removedGroups; i++)
			{
				LogisticManager.GetState().DecreaseLogisticAction();
			}
		}
	}
}
