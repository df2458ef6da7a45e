/*
 * Runtime state of one tech tree node built from a perk asset. It starts locked and can unlock
 * once its parent perks are unlocked, every required tribe skill level is met and, for purchasable
 * nodes, the tech tree currency covers its cost. Unlock clears the lock, reveals a hidden node,
 * pays unless told not to, reports telemetry, may start the roads onboarding sequence and raises
 * OnPerkUnlocked, which the manager subscribes to. Parent perks are resolved by ID through the
 * manager and cached on first use, so all perks should be registered before then.
 */
using System;
using IXRANEX;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using PC.Buildings;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using Nanomesh;
using PC.TechTreeLayout;
using PC.Logistics;
using PC.Scenarios;
using Zenject;
using PC.Hyperlinks;
using PC.Onboarding;
using PC.Traits;
using PC.Citizens;
using Sirenix.Serialization;
using PC.Extensions;

namespace PC.TechTree
{
	/// <summary>
	/// Basic research node that requires other research or skills as its prerequisite. It has a price.
	/// Instance of data asset
	/// </summary>
	public class PCTechTreePerk : VMAssetInstance<PCTechTreePerkAsset, PCDataTechTreePerksTuple, PCTechTreePerk>, ITraitHolder
    {
        #region Serialized data

        /// <summary>
        /// Raised at the end of Unlock, once per change from locked to unlocked; the manager's
        /// handler is attached right after Initialize.
        /// </summary>
        [field: SerializeField] public event System.Action<PCTechTreePerk> OnPerkUnlocked;

        /// <summary>
        /// If locked && allow purchase, player can unlock it trough UI panel on HUD menu.
        /// If locked && !allow purchase, player has to meet conditions for purchase this should be equal to 0.
        /// If !locked, player has passed all needed conditions and have unlocked this reaserch.
        /// </summary>
        [SerializeField] private bool Locked = false;

        /// <summary>
        /// Changed only through SetIsSeenByPlayer, which also raises
        /// EventNonSerializedPerkSeenStateChanged.
        /// </summary>
        [SerializeField] private bool IsSeenByPlayer = false;

        [field: SerializeField]
        public bool IsHidden { get; private set; } = false;

        [field: SerializeField]
        public bool IsQuestPerk { get; private set; } = false;

        #endregion Serialized data

        #region Dependencies

        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCTechTreeManager TechTreeManager;
        [Inject] private ITimeManager TimeManager;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] private PCOnboardingSequenceManager OnboardingSequenceManager;
        [Inject] public PCHyperlinkManager HyperlinkManager;

        #endregion

        #region Parent perks

        /// <summary>
        /// Raised on every SetIsSeenByPlayer call with the new value, even when the value is
        /// unchanged.
        /// </summary>
        public event Action<bool> EventNonSerializedPerkSeenStateChanged;
        /// <summary>
        /// Cache of parent IDs resolved to perk instances, filled lazily by the ParentPerks getter.
        /// </summary>
        [SerializeField] private HashSet<PCTechTreePerk> _ParentPerks = new HashSet<PCTechTreePerk>();
        public HashSet<PCTechTreePerk> ParentPerks
        {
            get
            {
                // The set refills only while empty; an unresolved parent ID is skipped.
                if (_ParentPerks.IsNullOrEmpty() && ParentPerkNeeded)
                {
                    // Resolving depends on the manager's PerksById. If it runs before all perks
                    // are registered, the missing parents are skipped, and once the set holds any
                    // entry they are never retried.
                    GetParentPerksIDs().ForEach(parentPerkId => { var parentPerk = TechTreeManager.GetPerkById(parentPerkId); if (parentPerk != null) { _ParentPerks.Add(parentPerk); } });
                }

                return _ParentPerks;
            }
        }

        #endregion Parent perks

        #region Lifecycle methods

        /// <summary>
        /// Every perk starts locked whatever was serialized; the hidden flag comes from the data,
        /// and any ID starting with "Quest" marks a quest perk.
        /// </summary>
        public override void Initialize(PCTechTreePerkAsset asset)
        {
            base.Initialize(asset);

            Locked = true;
            IsHidden = base.Asset.Data.Hidden;
            IsQuestPerk = asset.Data.ID.StartsWith("Quest");
        }

        /// <summary>
        /// With a scenario set, the free start unlock is skipped and the manager's LateInitialize
        /// unlocks the scenario's starting nodes instead.
        /// </summary>
        public void LateInitialize()
        {
            if (ScenarioManager.ScenarioToRun)
            {
                return;
            }
            TryUnlockOnStart();
        }

        #endregion Lifecycle methods

        #region GetData

        /// <summary>
        /// Builds a new list from the asset's tags on each read.
        /// </summary>
        public List<string> Tag => base.Asset.Data.Tag.ToList();

        public string GetName()
        {
            return base.Asset.Data.NameKey.GetTranslationFromId();
        }

        /// <summary>
        /// Prefers the name of the first building to unlock, then the road's name, and otherwise
        /// falls back to the perk's own name.
        /// </summary>
        public string GetNameOfUnlockedContent
        {
            get
            {
                if (this is PCTechTreePerkUnlock perkUnlock)
                {
                    var building = perkUnlock.GetFirstFromPosiblyManyBuildingToUnlock();
                    if (building)
                    {
                        return building.Asset.Data.NameKey.GetTranslationFromId();
                    }

                    var road = perkUnlock.GetRoadToUnlock();
                    if (road)
                    {
                        return road.Asset.Data.NameKey.GetTranslationFromId();
                    }
                }

                return GetName();
            }
        }

        public string GetTechnicalDescription()
        {
            return base.Asset.Data.DescriptionTechnicalKey.GetTranslationFromId();
        }

        public string GetTechnicalDescriptionKey()
        {
            return base.Asset.Data.DescriptionTechnicalKey;
        }

        /// <summary>
        /// Priority: building description, then road description, then the first building mode's
        /// translated description, and otherwise the technical description.
        /// </summary>
        public string GetDescriptionOfUnlockedObjectOrReturnTechnicalDescription
        {
            get
            {
                string description = GetTechnicalDescription();

                if (this is PCTechTreePerkUnlock perkUnlock && perkUnlock.GetFirstFromPosiblyManyBuildingToUnlock())
                {
                    description = perkUnlock.GetFirstFromPosiblyManyBuildingToUnlock().GetDescription();
                }
                else if (this is PCTechTreePerkUnlock road && road.GetRoadToUnlock())
                {
                    description = road.GetRoadToUnlock().GetDescription();
                }
                else if (this is PCTechTreePerkUnlock modeUnlock && !modeUnlock.GetBuildingModesToUnlock().IsNullOrEmpty())
                {
                    description = modeUnlock.GetBuildingModesToUnlock().First().DescriptionKey.GetTranslationFromId();
                }

                return description;
            }
        }

        public string GetDescriptionFluff()
        {
            return base.Asset.Data.DescriptionFluffKey.GetTranslationFromId();
        }

        /// <summary>
        /// Returns null when no parent is needed; ParentPerks only calls this when ParentPerkNeeded
        /// is true.
        /// </summary>
        public string[] GetParentPerksIDs()
        {
            if (!base.Asset.Data.ParentPerkNeeded)
            {
                return null;
            }

            var parentPerks = base.Asset.Data.ParentPerks;

            // Handle node replacement if existed
            if (parentPerks.Contains(PCTechTreeManager.MushroomPickersHut_NodeID) && TechTreeManager.GetPerkById(PCTechTreeManager.MushroomPickersHut_NodeID) == null)
            {
                for (int i = 0; i < parentPerks.Length; i++)
                {
                    if (parentPerks[i] == PCTechTreeManager.MushroomPickersHut_NodeID)
                    {
                        parentPerks[i] = PCTechTreeManager.MushroomPickersHutReplacement_NodeID;
                    }
                }
            }

            return parentPerks;
        }

        public PCDataTechTreePerksTuple.SkillsNeededTuple[] GetSkillsNeed()
        {
            return base.Asset.Data.SkillsNeeded;
        }

        public int GetCost()
        {
            return base.Asset.Data.Cost;
        }


        #endregion GetData

        #region Unlock

        public bool ParentPerkNeeded => Asset.Data.ParentPerkNeeded;

        public bool IsPurchasable => Asset && Asset.Data.Purchasable;

        public bool ParentPerksConditionFulfilled()
        {
            if (!ParentPerkNeeded) { return true; }
            // An empty set counts as fulfilled, which includes the case where no listed parent ID
            // resolved.
            if (ParentPerks.IsNullOrEmpty()) { return true; }
            // Unknown parent IDs are never stored, so every entry is a resolved perk.
            return ParentPerks.All(perk => !perk.IsLocked());
        }

        /// <summary>
        /// Needs a tribe for every listed skill at the given level and stops at the first miss. An
        /// empty list passes. Example: [(A, 2), (B, 3)] with B only at level 1 fails on the second
        /// entry.
        /// </summary>
        public bool SkillsConditionFulfilled()
        {

            bool tribeHasSufficientSkillLvl = false;

            if (base.Asset.Data.SkillsNeeded.Length == 0)
            {
                return true;
            }

            foreach (var item in base.Asset.Data.SkillsNeeded)
            {
                tribeHasSufficientSkillLvl = CitizenManager.HasTribeWithSufficientSkillLvl(item.Item1, item.Item2);
                if (!tribeHasSufficientSkillLvl)
                {
                    break;
                }
            }

            return tribeHasSufficientSkillLvl;
        }

        /// <summary>
        /// Adds one "- Tribe with skill" entry with the skill's icon sprite tag per item; an empty
        /// list gives an empty string.
        /// </summary>
        public string GetPerkSkillsConditionString(List<PCDataTechTreePerksTuple.SkillsNeededTuple> skills)
        {
            string text = string.Empty;

            foreach (var item in skills)
            {
                text += $"- Tribe with skill <sprite name=\"Icon{item.Item1}\"> {item.Item1} at level {item.Item2}";
            }

            return text;
        }

        /// <summary>
        /// An unlocked perk always passes. A locked one must be purchasable and the currency must
        /// cover its cost; for example, a cost of 30 with 25 currency fails.
        /// </summary>
        public bool CostConditionFulfilled()
        {
            if (!IsLocked()) { return true; }
            return IsPurchasable && TechTreeManager.GetTechTreeCurrencyResource().GetResourceValue() >= GetCost();
        }

        public bool IsLocked()
        {
            return Locked;
        }

        /// <summary>
        /// A locked, non-purchasable perk only needs its parents and skills; a purchasable one must
        /// also afford its cost.
        /// </summary>
        public bool CanUnlock()
        {
            if (!IsReadyToUnlock) { return false; }
            return !IsPurchasable || CostConditionFulfilled();
        }

        /// <summary>
        /// Only free, purchasable perks with their prerequisites met unlock by themselves at game
        /// start.
        /// </summary>
        private bool CanUnlockOnStart()
        {
            return IsReadyToUnlock && IsPurchasable && GetCost() == 0;
        }

        /// <summary>
        /// Set from outside this class; the manager grants the achievement only for perks where
        /// this is true.
        /// </summary>
        public bool IsPartOfTechTree { get; private set; }

        public void SetIsPartOfTechTree(bool value)
        {
            IsPartOfTechTree = value;
        }

        public bool GetIsSeenByPlayer => IsSeenByPlayer;

        /// <summary>
        /// Is perk seen in the UI by the player
        /// </summary>
        public void SetIsSeenByPlayer(bool value)
        {
            IsSeenByPlayer = value;

            EventNonSerializedPerkSeenStateChanged?.Invoke(value);

        }

        /// <summary>
        /// Includes Locked, so an unlocked perk is never ready, and CanUnlock then returns false
        /// for it.
        /// </summary>
        private bool IsReadyToUnlock => Locked && ParentPerksConditionFulfilled() && SkillsConditionFulfilled();

		/// <summary>
		/// Unlocking perk should never return false
		/// </summary>
		public virtual void Unlock(bool skipPayment = false)
		{
			// The guard makes repeat calls no-ops, so payment, telemetry and OnPerkUnlocked happen
			// once per perk.
			if (Locked)
            {
				Locked = false;
				
                if (IsHidden)
                {
					RevealPerk();
				}

                if (!skipPayment)
                {
					// Deducts the cost as a negative change, tagged as consumption with the perk
					// ID as its source.
					TechTreeManager.GetTechTreeCurrencyResource().ChangeResourceValue(
						-GetCost(), 
						new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), 
                        $"Tech tree perk: {GetId()}"));
				}

				CallTechTreeNodeUnlockEventInTelemetry();

                // The roads panel onboarding sequence starts only for perks that unlock a road
                // that is not a platform.
                if (this is PCTechTreePerkUnlock perkUnlock && perkUnlock.GetRoadToUnlock() && !perkUnlock.GetRoadToUnlock().IsPlatform())
                {
					OnboardingSequenceManager.GetState().TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Roads_Panel);
				}

                OnPerkUnlocked?.Invoke(this);
			}
		}

		/// <summary>
		/// Unlocking free perk on start of the game skips payment
		/// </summary>
		private bool TryUnlockOnStart()
        {
            if (!CanUnlockOnStart())
            {
                return false;
            }
            Unlock(true);
            return true;
        }

        /// <summary>
        /// Try to unlock research perk
        /// </summary>
        /// <param name="isPurchase">If it is purchase, check buying condition, not purchasable means no spending certain resource on</param>
        /// <param name="skipPayment">In some scenario no payment is needed for unlock</param>
        public bool TryUnlock(bool isPurchase, bool skipPayment = false, bool sinceInitializaision = false)
		{
			if (isPurchase && !IsPurchasable) 
			{
                return false; // Cannot buy not purchasable node
			}

			if (!CanUnlock() && !sinceInitializaision) 
			{
                return false; // Unlock conditions not met
			}

			Unlock(skipPayment);
            return true;
        }

        public void RevealPerk()
        {
            IsHidden = false;
        }

        /// <summary>
        /// Pairs the hyperlink asset for the tech tree's node destination with this perk's ID.
        /// </summary>
        public KeyValuePair<PCHyperlinkAsset, string> GetHyperlinkData()
        {
            string id = Asset.Data.ID;
            var destination = PCDataHyperlinksTuple.EDestination.TechTree;
            var childDesctination = PCDataHyperlinksTuple.EChildDestination.Node;
            return new KeyValuePair<PCHyperlinkAsset, string>(HyperlinkManager.GetHyperlinkAssetByDestination(destination, childDesctination), id);
        }


        #endregion Unlock

        #region Telemetry Methods

        /// <summary>
        /// Sends nothing until the telemetry host is initialized; the event carries the daytime
        /// value, the node ID and the current tick.
        /// </summary>
        public void CallTechTreeNodeUnlockEventInTelemetry()
        {
            if(!TelemetryManager.HostIsInitialized)
                return;
            var techtreeNodeEvent = new { Telemetry_Daytime             = TelemetryManager.Telemetry_Daytime, 
                                          techtree_node_unlocked        = Asset.Data.ID, 
                                          techtree_node_unlocked_tick   = TimeManager.CurrentTick};
			TelemetryManager.TrySetEvent("techtree_node_unlocked", techtreeNodeEvent);
		}

		#endregion Telemetry Methods


	}

}
