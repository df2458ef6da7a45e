/*
 * Produces resources each schedule cycle while the trait's effect is on. Initialize builds the
 * resource set from TargetIDs and IntValues, TraitAction subscribes or unsubscribes the cycle
 * handler, and OnNewCycle adds the set to the resource manager scaled by GetResourceRatio. Only
 * community-scale traits without cluster or tribe targeting can activate.
 */
using PC.Citizens;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens.Needs;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
	public class PCTraitInstanceGenerateResource : PCTraitInstance
	{
		[Inject] private PCResourceManager ResourceManager;
		[Inject] private PCCitizenScheduleManager ScheduleManager;
		[Inject] private PCResourceSet.Factory ResourceSetFactory;

		[SerializeField]
		private PCResourceSet ResourceSetToGenerate;

		public IReadOnlyDictionary<PCResource, int> ResourcesToGenerate => ResourceSetToGenerate.ValueByResource;

		// This trait generates resources
		public List<PCResource> GetAffectedResources() => ResourceSetToGenerate.ValueByResource.Keys.ToList();

		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);

			if (ResourceSetToGenerate == null)
			{
				ResourceSetToGenerate = ResourceSetFactory.Create(this);
			}

			// Only an empty set is filled, so a set that already holds resources is kept. Null ids
			// are skipped, and each amount comes from IntValues at the same position.
			if (ResourceSetToGenerate.IsEmpty())
			{
				for (var i = 0; i < TargetIDs.Length; i++)
				{
					var target = TargetIDs[i];
					if (target != null)
					{
						ResourceSetToGenerate.AddResource(target, IntValues[i]);
					}
				}
			}
		}

		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters || ConditionsTargetTribes)
			{
				return false;
			}

			if (TraitScale != PCDataTraitsTuple.EScale.Community)
			{
				return false;
			}

			return true;
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			// TryActivateTraitAction calls this only on a state change, so that path never adds
			// the handler twice.
			if (activate)
			{
				ScheduleManager.EventCycle += OnNewCycle;
			}
			else
			{
				ScheduleManager.EventCycle -= OnNewCycle;
			}
		}

		private void OnNewCycle(int milestone)
		{
			// Game start is not considered resource generation, means that is got to the end of a cycle and then started producing
			if (ScheduleManager.Cycle > 0)
			{
				var ratio = GetResourceRatio();
				ResourceManager.AddResources(ResourceSetToGenerate, ratio, new System.Tuple<string, string>(EResourceChangeSourceType.Production.ToString(), $"Trait: {Trait.GetId()}"), true);
			}
		}

		/// <summary>
		/// Without a quotient manager the ratio is 1. Otherwise the quotient is floored: 2.7 gives
		/// 2, and any value below 1 gives 0.
		/// </summary>
		public float GetResourceRatio()
		{
			if (!QuotientManager)
			{
				return 1f;
			}

			return Mathf.FloorToInt(QuotientManager.GetQuotient());
		}

		public override void OnDestroy()
		{
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				// Disables listener for cycle end
				ScheduleManager.EventCycle -= OnNewCycle;
			}

			base.OnDestroy();
		}
	}
}
