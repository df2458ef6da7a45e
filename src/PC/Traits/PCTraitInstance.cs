/*
 * Applies a trait to the game and tracks its conditions. Initialize copies the definition data
 * and, when conditions exist, takes a target kind from the first condition and may create a
 * quotient manager. Activate registers the trait with the traits manager, applies its effect and
 * subscribes to cluster, tribe and condition-check events; Deactivate undoes these steps. Effects
 * pass through TryActivateTraitAction either to the global TraitAction or, for cluster- or
 * tribe-targeted traits, to each cluster or active tribe, where each target's conditions are
 * checked on their own. CheckConditions stores the target it is checking so the condition manager
 * can read it back through the context interface with key 0.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Conditions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
	public abstract class PCTraitInstance : VMSerializableScriptableObject, IConditionClusterContext, IConditionTribeContext
	{
		// Context
		[Inject]
		protected PCTraitsManager TraitsManager;
		[Inject]
		protected PCCitizenManager CitizenManager;
		[Inject]
		public PCClusterManager ClusterManager;

		// Definition
		[field: SerializeField]
		public PCTrait Trait { get; protected set; }
		[SerializeField]
		protected ETraitActivatorType ActivatorType;
		[SerializeField]
		protected string ActivatorID;
		[SerializeField]
		private bool Hidden;
		[SerializeField]
		protected PCTraitInstanceQuotientManager QuotientManager;
		[SerializeField]
		private ETraitConditionTargetType ConditionsTarget = ETraitConditionTargetType.None;
		[JsonIgnore]
		private PCConditionDescription _QuotientCondition;

		// Operations
		[field: SerializeField]
		public bool IsActivated { get; private set; }
		[field: SerializeField]
		public bool ConditionsFulfilled { get; private set; }
		/// <summary>
		/// The ??= caches only a description that was found. When no condition has a None or
		/// Cluster target and the MultiplicationCondition id, the field stays null and the lookup
		/// runs again on every read.
		/// </summary>
		public PCConditionDescription QuotientCondition => _QuotientCondition ??= ConditionDescriptions.FirstOrDefault(c =>
			(c.Target == PCCondition.ETarget.None || c.Target == PCCondition.ETarget.Cluster) &&
			c.Id == Trait.Asset.Data.MultiplicationCondition);

		[Inject]
		private PCConditionManager ConditionManager;
		[SerializeField]
		private PCCluster CurrentConditionCluster;
		[SerializeField]
		private PCCitizenTribe CurrentConditionTribe;

		public event Action EventNonSerializedQuotientUpdated;

		public virtual void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			name = trait.GetId();
			Trait = trait;
			ActivatorType = activatorType;
			ActivatorID = activatorID;
			Hidden = trait.Asset.Data.Hidden;
			IsActivated = false;

			if (HasConditions())
			{
				// Maps the first condition's target to ETraitConditionTargetType by name, ignoring
				// case. If no member has that name, TryParse sets the field to the enum's default
				// value. Later conditions don't affect the target kind.
				Enum.TryParse(ConditionDescriptions.First().Target.ToString(), true, out ConditionsTarget);

				// A quotient manager exists only when the trait has conditions and a matching
				// quotient condition. TryUpdateQuotients and GetResourceRatio treat its absence as
				// no quotient.
				if (QuotientCondition != null)
				{
					QuotientManager = GenericFactory.Create<PCTraitInstanceQuotientManager>(this);
					QuotientManager.Initialize();
				}
			}
		}

		public void Activate()
		{
			// The IsActivated test means a second call leaves the registration and subscriptions
			// as they are.
			if (!CanBeActivated() || IsActivated)
			{
				return;
			}

			TraitsManager.UpdateActiveTraits(this, true);
			IsActivated = true;
			// Cluster- and tribe-targeted traits pass true here, and each target's conditions are
			// checked inside TryActivateTraitAction. For other traits, the global conditions
			// decide.
			TryActivateTraitAction(ConditionsTargetClusters || ConditionsTargetTribes || CheckConditions());
			AddCallbacks();
		}

		public void Deactivate()
		{
			if (!CanBeActivated() || !IsActivated)
			{
				return;
			}

			TraitsManager.UpdateActiveTraits(this, false);
			ClearCallbacks();
			IsActivated = false;
			// For per-target traits, false short-circuits activate && CheckConditions, so no
			// conditions are evaluated while the trait is removed from each target.
			TryActivateTraitAction(false);
		}

		/// <summary>
		/// Returns false and does nothing when ConditionsFulfilled already equals canActivate, so
		/// TraitAction never runs twice for the same state. Example: activating a cluster-targeted
		/// trait flips false to true and then checks conditions in each cluster.
		/// </summary>
		private bool TryActivateTraitAction(bool canActivate)
		{
			if (ConditionsFulfilled == canActivate)
			{
				return false;
			}

			ConditionsFulfilled = canActivate;

			if (ConditionsTargetClusters || ConditionsTargetTribes)
			{
				List<ITraitConditionTarget> conditionTargets = ConditionsTargetClusters ? ClusterManager.GetState().Clusters.ToList<ITraitConditionTarget>() : CitizenManager.GetState().GetActiveTribes().ToList<ITraitConditionTarget>();
				TryActivateTraitInTarget(ConditionsFulfilled, false, conditionTargets);
			}
			else
			{
				TraitAction(ConditionsFulfilled);
			}

			return true;
		}

		/// <summary>
		/// Changes one target only when its current affected state differs from the requested one,
		/// so repeated checks don't add the trait twice.
		/// </summary>
		private bool TryActivateTraitInTarget(ITraitConditionTarget conditionTarget, bool canActivate)
		{
			if (conditionTarget.IsAffectedByTrait(this) == canActivate)
			{
				return false;
			}

			TraitActivation(canActivate, conditionTarget);
			return true;
		}

		protected virtual bool CanBeActivated() => true;

		private void TraitActivation(bool activate, ITraitConditionTarget target)
		{
			if (target is PCCluster cluster)
			{
				TraitAction(activate, cluster);
			}
			else if (target is PCCitizenTribe tribe)
			{
				TraitAction(activate, tribe);
			}
		}

		protected virtual void TraitAction(bool activate, PCCluster cluster)
		{
			if (!cluster)
			{
				return;
			}

			// Besides cluster-targeted traits, PCTraitInstanceModifyClusterFeature subtypes also
			// register with the cluster's trait manager.
			if (IsTraitAffectingCluster)
			{
				cluster.ClusterTraitsManager.UpdateAffectingTraits(this, activate);
			}
		}

		protected virtual void TraitAction(bool activate, PCCitizenTribe tribe)
		{
		}

		protected virtual void TraitAction(bool activate)
		{
		}

		/// <summary>
		/// Returns true only when all of these hold: the trait is active, a quotient manager
		/// accepted the new value, the conditions are fulfilled, and a non-null context is itself
		/// affected by this trait. A null context skips the last test, because &amp;&amp; binds
		/// tighter than ||.
		/// </summary>
		public virtual bool TryUpdateQuotients(ITraitConditionTarget context, float newValue)
		{
			if (!IsActivated || !QuotientManager)
			{
				return false;
			}

			if (!QuotientManager.TryUpdateQuotients(context, newValue))
			{
				return false;
			}

			if (!ConditionsFulfilled || context is { } && !context.IsAffectedByTrait(this))
			{
				return false;
			}

			return true;
		}

		// == Interface ==
		// = Static =
		// ID
		public string ID => Trait.GetId();
		// Name
		public string Name => Trait.Asset.Data.Name;
		// NameKey
		public string NameKey => Trait.Asset.Data.NameKey;
		// LocalizedMechDesc
		public string LocalizedMechDesc => Trait.LocalizedMechDesc;
		// FunctionalType
		public PCDataTraitsTuple.EFunctionalType FunctionalType => Trait.Asset.Data.FunctionalType;
		// Scale
		public PCDataTraitsTuple.EScale TraitScale => Trait.Asset.Data.Scale;
		// TargetIDs
		public string[] TargetIDs => Trait.Asset.Data.TargetIDs;
		// FloatValues
		public float[] FloatValues => Trait.Asset.Data.FloatValues;
		// IntValues
		public int[] IntValues => Trait.Asset.Data.IntValues;
		// StringValues
		public string[] StringValues => Trait.Asset.Data.StringValues;
		// Affection
		public PCDataTraitsTuple.EAffection Affection => Trait.Asset.Data.Affection;

		// =  Condition =
		public bool ConditionsTargetClusters => ConditionsTarget == ETraitConditionTargetType.Cluster;
		public bool ConditionsTargetTribes => ConditionsTarget == ETraitConditionTargetType.Tribe;
		// Visibility
		// Icon
		public Sprite Icon => Trait.Asset.GetIcon;
		// Color
		public Color Color => Trait.Asset.Color;
		// HideInTribeSummary
		public bool HideInTribeSummary => Trait.Asset.Data.HideInTribeSummary;
		// = Dynamic =
		private bool IsTraitAffectingCluster => ConditionsTargetClusters || this is PCTraitInstanceModifyClusterFeature;

		// Has Parent
		public bool HasParent() => Trait.HasParent();
		// IsHidden
		public bool IsHidden => Hidden;
		// PCTraitsTuple.EEntityType
		public PCDataTraitsTuple.EEntityType EntityType => Trait.Asset.Data.EntityType;
		// Owner
		public ETraitActivatorType Owner => ActivatorType;
		// OwnerId
		public string OwnerId => ActivatorID;
		// HasConditions
		public bool HasConditions() => ConditionDescriptions.Count > 0;
		public IReadOnlyCollection<PCConditionDescription> ConditionDescriptions => Trait.Asset.ConditionDescriptionsReadOnly;

		// Clear Context
		public void ClearConditionContext()
		{
			// We don't store the cluster / tribe context, as traits could be a weaker component that allows multi-clusters to activate at the same time!
		}

		// = Tribe =
		// Get Keys
		public List<int> GetTribeKeys() => new List<int>() { 0 };
		// Get Tribe
		public PCCitizenTribe GetTribe(int id)
		{
			// Only key 0 exists, matching GetTribeKeys. Any other id is logged but still answered
			// with the tribe stored by CheckConditions.
			if (id != 0)
			{
				Debug.LogError("PCTraitInstance can't use multiple Tribe contexts.");
			}

			return CurrentConditionTribe;
		}
		// Set Tribe
		public void SetTribe(int id, PCCitizenTribe tribe)
		{
			if (id != 0)
			{
				Debug.LogError("PCTraitInstance can't use multiple Tribe contexts.");
			}
		}
		// = Cluster =
		// Get Keys
		public List<int> GetClusterKeys() => new List<int>() { 0 };
		// Get Cluster
		public PCCluster GetCluster(int id)
		{
			// Same single-key rule as GetTribe; the returned cluster is the one last stored by
			// CheckConditions.
			if (id != 0)
			{
				Debug.LogError("PCTraitInstance can't use multiple Cluster contexts.");
			}

			return CurrentConditionCluster;
		}
		// Set Cluster
		public void SetCluster(int id, PCCluster cluster)
		{
			if (id != 0)
			{
				Debug.LogError("PCTraitInstance can't use multiple Cluster contexts.");
			}
		}

		/// <summary>
		/// With no conditions the result is true. Otherwise the target is stored as the current
		/// cluster or tribe (both null for a city-wide check), so the condition manager, given this
		/// instance as context, reads it through GetCluster or GetTribe. Listeners of
		/// EventNonSerializedQuotientUpdated are notified after every evaluation, whether it passed
		/// or not.
		/// </summary>
		private bool CheckConditions(ITraitConditionTarget conditionTarget = null)
		{
			if (!HasConditions())
			{
				return true;
			}

			CurrentConditionCluster = conditionTarget as PCCluster;
			CurrentConditionTribe = conditionTarget as PCCitizenTribe;

			bool conditionsPassed = ConditionManager.CheckConditions(ConditionDescriptions, Trait.Asset.Data.Dependencies, this);
			EventNonSerializedQuotientUpdated?.Invoke();
			return conditionsPassed;
		}

		/// <summary>
		/// Handles at most one re-evaluation per notification. The first activated type that
		/// matches any condition's runtime type triggers a re-check for the target kind, and then
		/// the method returns. A None target kind matches no case, so nothing is re-checked.
		/// </summary>
		private void OnConditionCheck(HashSet<Type> activatedTypes)
		{
			if (!IsActivated)
			{
				return;
			}

			foreach (Type type in activatedTypes)
			{
				if (ConditionDescriptions.Any(description => description.Condition.GetType() == type))
				{
					switch (ConditionsTarget)
					{
						case ETraitConditionTargetType.City:
						{
							// Conditions changed local/ global value. We run conditions, apply results and callbacks
							TryActivateTraitAction(CheckConditions());
							break;
						}
						case ETraitConditionTargetType.Cluster:
						{
							// Conditions changed cluster global value. We run conditions in all clusters and apply results
							List<ITraitConditionTarget> clusters = ClusterManager.GetState().Clusters.ToList<ITraitConditionTarget>();
							TryActivateTraitInTarget(true, true, clusters);
							break;
						}
						case ETraitConditionTargetType.Tribe:
						{
							// Conditions changed tribe global value. We run conditions in all tribes and apply results
							List<ITraitConditionTarget> tribes = CitizenManager.GetState().GetActiveTribes().ToList<ITraitConditionTarget>();
							TryActivateTraitInTarget(true, true, tribes);
							break;
						}
					}

					return;
				}
			}
		}

		/// <summary>
		/// With fromConditionCheck, a trait without conditions returns before touching any target;
		/// otherwise each target's own conditions decide. Without it, activate false removes the
		/// trait everywhere without evaluating conditions, and activate true applies it wherever
		/// conditions pass. Each evaluation overwrites the stored cluster or tribe context.
		/// </summary>
		private void TryActivateTraitInTarget(bool activate, bool fromConditionCheck, List<ITraitConditionTarget> targets)
		{
			foreach (var target in targets)
			{
				// True clusterActivation comes from CheckConditions with no parameter
				if (fromConditionCheck)
				{
					if (!HasConditions())
					{
						return;
					}

					TryActivateTraitInTarget(target, CheckConditions(target));
				}
				else
				{
					TryActivateTraitInTarget(target, activate && CheckConditions(target));
				}
			}
		}

		private void OnClusterCreated(PCCluster cluster) => ChangeTraitActivationInTarget(cluster, true);
		private void OnClusterRemoved(PCCluster cluster) => ChangeTraitActivationInTarget(cluster, false);
		/// <summary>
		/// This is subscribed to the active-status change event. A tribe that is still active after
		/// the change is ignored; only one that became inactive loses the trait.
		/// </summary>
		private void OnTribeRemoved(PCCitizenTribe tribe)
		{
			if (tribe.IsActive())
			{
				return;
			}

			ChangeTraitActivationInTarget(tribe, false);
		}

		/// <summary>
		/// Inactive traits ignore target changes. A new target gets the trait only if it isn't
		/// already affected and its conditions pass. A removed target is cleared only if it is
		/// currently affected.
		/// </summary>
		private void ChangeTraitActivationInTarget(ITraitConditionTarget target, bool activate)
		{
			if (!IsActivated)
			{
				return;
			}

			if (activate)
			{
				if (!target.IsAffectedByTrait(this))
				{
					TryActivateTraitInTarget(target, CheckConditions(target));
				}
			}
			else
			{
				if (target.IsAffectedByTrait(this))
				{
					TryActivateTraitInTarget(target, false);
				}
			}
		}

		/// <summary>
		/// Cluster and tribe handlers are removed before being added, so each is subscribed at most
		/// once. Tribe status changes are followed only by tribe-targeted
		/// PCTraitInstanceModifyTribeFeature traits.
		/// </summary>
		private void AddCallbacks()
		{
			if (IsTraitAffectingCluster)
			{
				ClusterManager.GetState().EventClusterCreated -= OnClusterCreated;
				ClusterManager.GetState().EventClusterCreated += OnClusterCreated;
				ClusterManager.GetState().EventClusterRemoved -= OnClusterRemoved;
				ClusterManager.GetState().EventClusterRemoved += OnClusterRemoved;
			}

			if (ConditionsTargetTribes && this is PCTraitInstanceModifyTribeFeature)
			{
				CitizenManager.GetState().EventTribeActiveStatusChanged -= OnTribeRemoved;
				CitizenManager.GetState().EventTribeActiveStatusChanged += OnTribeRemoved;
			}

			// Always need to add, because if local/global change we need to check targets if currently active or not.
			if (HasConditions())
			{
				TraitsManager.TraitConditionsManager.ConditionCheckEvent += OnConditionCheck;
			}
		}

		/// <summary>
		/// Uses the same tests as AddCallbacks, so handlers come off the same events they were
		/// added to, provided the target kind and conditions haven't changed in between.
		/// </summary>
		public void ClearCallbacks()
		{
			if (IsTraitAffectingCluster)
			{
				ClusterManager.GetState().EventClusterCreated -= OnClusterCreated;
				ClusterManager.GetState().EventClusterRemoved -= OnClusterRemoved;
			}

			if (ConditionsTargetTribes && this is PCTraitInstanceModifyTribeFeature)
			{
				CitizenManager.GetState().EventTribeActiveStatusChanged -= OnTribeRemoved;
			}

			if (HasConditions())
			{
				TraitsManager.TraitConditionsManager.ConditionCheckEvent -= OnConditionCheck;
			}
		}

		public override void OnDestroy()
		{
			// Unsubscribing is skipped when CanExecuteOnDestroyMethod refuses, but the quotient
			// event's listeners are always dropped.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				ClearCallbacks();
			}

			EventNonSerializedQuotientUpdated = null;
			base.OnDestroy();
		}

		public string GetContextId() => Trait.Asset.Data.ID;

		/// <summary>
		/// Joins the names with ", " and skips null or empty ones without leaving extra separators.
		/// For {"A", "", "B"} the result is "A, B"; with no usable names it is an empty string.
		/// </summary>
		protected string BuildParamsString(IEnumerable<string> names)
		{
			var str = new StringBuilder();

			var count = 0;
			foreach (var name in names)
			{
				if (name.IsNullOrEmpty())
				{
					continue;
				}

				if (count != 0)
				{
					str.Append(", ");
				}

				str.Append(name);
				count++;
			}

			return str.ToString();
		}
	}
}
