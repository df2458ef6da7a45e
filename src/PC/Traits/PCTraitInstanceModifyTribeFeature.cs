/*
 * Base for traits that change tribe-level features. AffectedTribes is resolved on the first action
 * from the activator type and trait scale, then each listed tribe's traits manager is told whether
 * this trait affects it; subclasses apply the actual value after calling base. The per-tribe path
 * adds or removes a single tribe. The per-citizen path checks tribe membership and current state
 * before recording the citizen. ChangeAffectedTribes swaps the list while active by undoing on the
 * old tribes and redoing on the new ones.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Laws;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
	public abstract class PCTraitInstanceModifyTribeFeature : PCTraitInstance
	{
		[field: SerializeField]
		public List<PCCitizenTribe> AffectedTribes { get; protected set; } = new List<PCCitizenTribe>();

		[SerializeField]
		private bool CanUpdateAffectedTribes = true;

		[Inject]
		private PCLawManager LawManager;

		/// <summary>
		/// True only for a law activator whose law is found and is per tribe; any other activator
		/// or an unknown law gives false.
		/// </summary>
		protected bool IsOwnerLawPerTribe
		{
			get
			{
				if (ActivatorType == ETraitActivatorType.Law && LawManager.TryGetLawById(ActivatorID, out var law))
				{
					return law.IsPerTribe;
				}
				return false;
			}
		}

		protected override bool CanBeActivated()
		{
			// Community scale passes at once. Otherwise, tribe-targeted conditions block
			// activation, and only per-tribe laws, tribes and leaders may activate.
			if (TraitScale == PCDataTraitsTuple.EScale.Community)
			{
				return true;
			}
			if (ConditionsTargetTribes)
			{
				return false;
			}
			if (ActivatorType == ETraitActivatorType.Law && IsOwnerLawPerTribe || ActivatorType == ETraitActivatorType.Tribe || ActivatorType == ETraitActivatorType.Leader)
			{
				return true;
			}
			return false;
		}

		protected override void TraitAction(bool activate, PCCluster cluster)
		{
			base.TraitAction(activate, cluster);
			// The cluster path only refreshes the tribe list here; per-citizen changes are left to
			// subclasses.
			UpdateTargetTribes();
			AffectedTribes.IsNullOrEmpty();
		}

		protected override void TraitAction(bool activate, PCCitizenTribe tribe)
		{
			base.TraitAction(activate, tribe);
			tribe.TribeTraitsManager.UpdateAffectingTraits(this, activate);
			// Deactivation removes the tribe and activation adds it only if absent, so this path
			// never duplicates a tribe in the list.
			if (!activate)
			{
				if (AffectedTribes.Contains(tribe))
				{
					AffectedTribes.Remove(tribe);
				}
			}
			else if (!AffectedTribes.Contains(tribe))
			{
				AffectedTribes.Add(tribe);
			}
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			// Tribes are resolved before marking, so the first global activation has a list to
			// work on.
			UpdateTargetTribes();
			if (!AffectedTribes.IsNullOrEmpty())
			{
				AffectedTribes.ForEach(delegate(PCCitizenTribe t)
				{
					t.TribeTraitsManager.UpdateAffectingTraits(this, activate);
				});
			}
		}

		private void UpdateTargetTribes()
		{
			if (!CanUpdateAffectedTribes)
			{
				return;
			}
			bool hasNoAffectedTribes = AffectedTribes.IsNullOrEmpty();
			switch (ActivatorType)
			{
			case ETraitActivatorType.Leader:
				// A leader's list is recomputed when empty, or at individual scale when the
				// leader's tribe differs from the first listed tribe. For example, if the list is
				// [A] and the leader belongs to B, it becomes [B]. The flag isn't cleared, so this
				// check repeats on every action.
				if (hasNoAffectedTribes || (TraitScale == PCDataTraitsTuple.EScale.Individual && CitizenManager.TryGetLeaderById(ActivatorID, out var leader) && leader.Tribe != AffectedTribes[0]))
				{
					AffectedTribes = GetAffectedTribesByTraitScale();
				}
				break;
			case ETraitActivatorType.Law:
				// Per-tribe laws never compute their list here; it is set only through
				// ChangeAffectedTribes or the per-tribe TraitAction.
				if (!IsOwnerLawPerTribe && hasNoAffectedTribes)
				{
					AffectedTribes = GetAffectedTribesByTraitScale();
				}
				CanUpdateAffectedTribes = false;
				break;
			default:
				if (hasNoAffectedTribes)
				{
					AffectedTribes = GetAffectedTribesByTraitScale();
				}
				CanUpdateAffectedTribes = false;
				break;
			}
		}

		public void ChangeAffectedTribes(IEnumerable<PCCitizenTribe> tribes)
		{
			// Null input leaves the list unchanged, as does a trait that isn't a per-tribe law
			// with conditions targeting neither clusters nor tribes.
			if (tribes == null || !CanChangeAffectedTribes())
			{
				return;
			}
			// Undo, replace, redo in this order, so tribe managers drop this trait for the old
			// tribes before the new ones are marked.
			if (IsActivated)
			{
				TraitAction(activate: false);
			}
			// The input is copied, so later changes to the caller's collection don't reach this
			// list.
			AffectedTribes = new List<PCCitizenTribe>(tribes);
			if (IsActivated)
			{
				TraitAction(activate: true);
			}
		}

		private bool CanChangeAffectedTribes()
		{
			if (IsOwnerLawPerTribe && !ConditionsTargetClusters)
			{
				return !ConditionsTargetTribes;
			}
			return false;
		}

		public virtual bool TryRunClusterTraitAction(PCCitizen citizen, bool activate)
		{
			// Returns false for citizens outside the affected tribes or when conditions don't
			// target clusters. Subclasses rely on this false to skip their own change.
			if (!AffectedTribes.Contains(citizen.Tribe) || !ConditionsTargetClusters)
			{
				return false;
			}
			// Already in the requested state returns false. For example, activating a citizen that
			// is already affected does nothing.
			if (activate == citizen.CitizenTraitsManager.IsAffectedByTrait(this))
			{
				return false;
			}
			citizen.CitizenTraitsManager.UpdateAffectingTraits(this, activate);
			return true;
		}

		public List<PCCitizenTribe> GetAffectedTribesByTraitScale()
		{
			// Individual scale gives a one-item list holding the origin tribe, which can be null
			// if the activator isn't resolved. Community scale gives all tribes, and any other
			// scale gives an empty list.
			List<PCCitizenTribe> list = new List<PCCitizenTribe>();
			switch (TraitScale)
			{
			case PCDataTraitsTuple.EScale.Individual:
				list.Add(GetOriginTribe());
				break;
			case PCDataTraitsTuple.EScale.Community:
				list.AddRange(CitizenManager.GetTribes());
				break;
			}
			return list;
		}

		protected PCCitizenTribe GetOriginTribe()
		{
			// Only tribe and leader activators yield a tribe; laws, other activators and unknown
			// ids return null.
			PCCitizenTribe result = null;
			if (ActivatorType == ETraitActivatorType.Tribe)
			{
				CitizenManager.TryGetTribeById(ActivatorID, out result);
			}
			else if (ActivatorType == ETraitActivatorType.Leader && CitizenManager.TryGetLeaderById(ActivatorID, out var leader))
			{
				result = leader.Tribe;
			}
			return result;
		}
	}
}
