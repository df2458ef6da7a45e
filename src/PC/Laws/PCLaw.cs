/*
 * Holds the runtime state of one law. It resolves the IDs in its asset to other laws, traits,
 * building modes and skills, decides whether the law can be established, suspended or retrieved,
 * and applies the effects of each change. LateInitialize must run after every law is registered
 * with the law manager, because it looks laws up by ID and writes reverse exclusion links into
 * them. Establishing charges influence and resources, activates the unlocks and, when the law has
 * ticks, registers it with the time manager so OnTick periodically takes upkeep or suspends the
 * law. Per-tribe laws keep a selection of tribes, and TrySetLawForSelectedTribes routes each new
 * choice to establishing, retrieving, suspending or reselecting. Tribes whose selection flips
 * receive backing statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using PC.Achievements;
using PC.Actors;
using PC.Buildings;
using PC.Citizens;
using PC.Comments;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using PC.Hyperlinks;
using PC.Notifications;
using PC.Traits;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Laws {
    public partial class PCLaw : VMAssetInstance<PCLawAsset, PCDataLawsTuple, PCLaw>, ITimeClient, ISubjectOfLeadersComments,
        IConditionContext, IConditionTribeContext, IConditionLeaderContext, IConditionActorContext, IConditionClusterContext, ITraitHolder {
        [Inject] public PCAchievementsManager AchievementsManager;
        
        [Inject] IGameManager GameManager;
        
        [SerializeField] bool _Established;
        [SerializeField] bool _IsSuspended;
        /// <summary>
        /// Set in LateInitialize. It is true for instant laws and for laws with a non-empty upkeep
        /// set, and only then does the law register with or unregister from the time manager.
        /// </summary>
        [SerializeField] bool HasTicks;
        /// <summary>
        /// Counts ticks since the last interval action. OnTick resets it to zero when it exceeds
        /// TicksToIntervalAction.
        /// </summary>
        [SerializeField] protected int CurrentTick;
        [SerializeField] protected int TicksToIntervalAction;
        /// <summary>
        /// Created by a suspension with cooldown. While it runs, RetrieveCooldownOn stays true and
        /// CanRetrieve fails. OnRetrieveCooldownEnded nulls it, and ClearRetrieveCooldownTimer
        /// drops it before a new suspension creates another.
        /// </summary>
        public PCTimeTickBasedEvent RetrieveCooldownTimer;
        
        [Inject] public PCHyperlinkManager HyperlinkManager;
        [Inject] protected PCLawManager LawManager;
        [Inject] protected PCTraitsManager TraitsManager;
        [Inject] protected PCBuildingModesManager BuildingModesManager;
        [Inject] PCCitizenManager CitizenManager;
        [Inject] PCResourceManager ResourceManager;
        [Inject] PCTelemetryManager TelemetryManager;
        [Inject] protected ITimeManager TimeManager;
        [Inject] protected INotificationManager NotificationManager;
        [Inject] protected PCDefaults Defaults;
        [Inject] PCResourceSet.Factory ResourceSetFactory;
        [Inject] PCBuildingManager BuildingManager;

        [SerializeField] bool IsSeenByPlayer;

        [field: SerializeField] public PCTraitInstance UnlockedTrait { get; private set; }
        [field: SerializeField] public PCResourceSet ResourcesNeeded { get; private set; }

        /// <summary>
        /// refreshComments runs before the new value is stored. The achievement check afterwards
        /// reads the stored value, so every assignment of true asks for the law achievement, and
        /// assigning false does not.
        /// </summary>
        public bool Established {
            get => _Established;
            protected set {
                refreshComments();
                _Established = value; 
                UnlockAchievementAfterEstablishLaw();
            }
        }

        void UnlockAchievementAfterEstablishLaw() {
            if (_Established) {
                AchievementsManager.UnlockLawRelatedAchievement(Asset.Data.ID);
            }
        }
        public bool IsSuspended {
            get=> _IsSuspended;
            protected set {
                refreshComments();
                _IsSuspended = value;
            }
        }

        /// <summary>
        /// Tribes a per-tribe law applies to, and empty for other laws. Every assignment in this
        /// class wraps a newly built list, so an old reference stays a valid snapshot, which
        /// SetLawForTribes relies on.
        /// </summary>
        [field: SerializeField] 
        public System.Collections.ObjectModel.ReadOnlyCollection<PCCitizenTribe> SelectedTribes { get; private set; }
        protected void SetSelectedTribes(List<PCCitizenTribe> newValue) {
            SelectedTribes = new System.Collections.ObjectModel.ReadOnlyCollection<PCCitizenTribe>(newValue);
            refreshComments();
        }
        [field: SerializeField] public PCLawCommentManager LawCommentManager { get; private set; }
        [field: SerializeField] [ReadOnly] public CommentsData GivenCommentsData { get; private set; }
        [field: SerializeField] [ReadOnly] public bool RetrieveCooldownOn { get; private set; }
        /// <summary>
        /// Set to true by SuspendForLackOfResources before it tries to suspend. TrySuspend and
        /// TrySetLawForSelectedTribes reset it when they refuse, and Retrieve clears it.
        /// </summary>
        [field: SerializeField] public bool ResourcesCausedSuspension { get; protected set; }

        public bool IsLawInForce => Established && !IsSuspended;
        public int Cooldown => Asset.Data.Cooldown;
        public bool IsInstant => Asset.Data.Instant;
        public bool IsPerTribe => Asset.Data.PerTribe;
        public bool IsSuspendable => Asset.Data.Suspendable;
        public int InfluenceCost => Asset.Data.InfluenceCost;
        public bool AllParentsRequired => Asset.Data.AllParentsRequired;
        /// <summary>
        /// Each read builds a new list from the asset data, so changes to the returned list do not
        /// reach the asset.
        /// </summary>
        public List<string> Tag => Asset.Data.Tag.ToList();
        [field: SerializeField] public PCConditionDefaultContext Context { get; private set; }

        [field: SerializeField] 
        public List<PCLaw> ParentLaws { get; private set; } = new List<PCLaw>();
        [field: SerializeField] 
        public List<PCLaw> ExcludingLaws { get; private set; } = new List<PCLaw>();
        [field: SerializeField] 
        public List<PCLaw> ExcludingAtOneTribeLaws { get; private set; } = new List<PCLaw>();
        /// <summary>
        /// Reverse of other laws' ExcludingLaws, filled when those laws run LateInitialize. It is
        /// complete only after every law has been late-initialized.
        /// </summary>
        [field: SerializeField] 
        public List<PCLaw> ExcludedByLaws { get; private set; } = new List<PCLaw>();
        [field: SerializeField] 
        public List<PCLaw> ExcludedAtOneTribeByLaws { get; private set; } = new List<PCLaw>();

        /// <summary>
        /// Maps an ideology combination to the sign and size of the backing (reaction) given to
        /// tribes of that combination, and to the status duration. Filled from asset rows in
        /// LateInitialize.
        /// </summary>
        [field: SerializeField]
        public Dictionary<EIdeologyCombinationType, (int reaction, int statusDuration)> BackingEffectByCombinationType { get; private set; } = 
            new Dictionary<EIdeologyCombinationType, (int reaction, int statusDuration)>();
        
        [field: SerializeField]
        public List<PCBuilding> UnlockedBuildings { get; private set; }
        
        [field: SerializeField] 
        public List<PCBuildingModeInstance> UnlockedBuildingModes { get; private set; } = new List<PCBuildingModeInstance>();
        
        [field: SerializeField]
        public Dictionary<PCCitizenSkill, int> SkillsNeeded { get; private set; } = new Dictionary<PCCitizenSkill, int>();

        /// <summary>
        /// Collects the tribes selected when a per-tribe law is suspended. Retrieve toggles the
        /// newly chosen tribes into it, so that only tribes whose membership differs across the
        /// suspension get backing statuses, and then it is cleared.
        /// </summary>
        [field: SerializeField]
        public HashSet<PCCitizenTribe> AlteredTribesDuringLawRetrieve { get; private set; } = new HashSet<PCCitizenTribe>();
        
        /// <summary>
        /// Interval length for OnTick, read once in Initialize. Subclasses may override it, and the
        /// default is the base ticks per cycle from the defaults data.
        /// </summary>
        protected virtual int GetTicksToAction() {
            return Defaults.Data.BaseTicksPerCycle;
        }

        /// <summary>
        /// Action run by OnTick each interval. The default charges upkeep or suspends the law, and
        /// subclasses can replace it.
        /// </summary>
        protected virtual Action IntervalAction => TakeResourcesOrSuspend;

        public override void Initialize(PCLawAsset asset) {
            base.Initialize(asset);
            // Assigned directly instead of through SetSelectedTribes, because that method calls
            // refreshComments, which uses GivenCommentsData before the next lines create it.
            SelectedTribes = new System.Collections.ObjectModel.ReadOnlyCollection<PCCitizenTribe>(new List<PCCitizenTribe>());
            TicksToIntervalAction = GetTicksToAction();
            GivenCommentsData = GenericFactory.Create<CommentsData>(this).Initialize(this);
            
            LawCommentManager = GenericFactory.Create<PCLawCommentManager>(this);
            LawCommentManager.name = "LawCommentManager";
            LawCommentManager.Initialize(asset);
            
            // Pooled condition context. All the condition-context accessors at the end of the
            // class forward to it.
            Context = PoolingManager.Create<PCConditionDefaultContext>(this);
        }

        /// <summary>
        /// Resolves asset IDs into object links. Unknown IDs are logged and skipped rather than
        /// failing. Laws are looked up in the law manager's state, so every law must already be
        /// registered there.
        /// </summary>
        internal virtual void LateInitialize() {
            PCLawManagerState lawManagerState = LawManager.GetState();
            foreach (string parentNodeID in Asset.Data.ParentNodes) {
                if (lawManagerState.LawsById.TryGetValue(parentNodeID, out PCLaw law)) {
                    ParentLaws.Add(law);
                } else {
                    Debug.LogWarning($"PCLaw.LateInitialize: cannot find parent law [{parentNodeID}]");
                }
            }
            foreach (string excludedNodeID in Asset.Data.ExcludingNodes) {
                if (lawManagerState.LawsById.TryGetValue(excludedNodeID, out PCLaw law)) {
                    ExcludingLaws.Add(law);
                    // Writes the reverse link into the other law, so that law's CanBeEstablished
                    // can see that this law blocks it.
                    law.AddExcludedByLaw(this);
                } else {
                    Debug.LogWarning($"PCLaw.LateInitialize: cannot find excluding law [{excludedNodeID}]");
                }
            }
            foreach (string excludedOneTribeNodeID in Asset.Data.ExcludingAtOneTribeNodes) {
                if (lawManagerState.LawsById.TryGetValue(excludedOneTribeNodeID, out PCLaw law)) {
                    ExcludingAtOneTribeLaws.Add(law);
                    law.AddExcludedAtOneTribeByLaw(this);
                } else {
                    Debug.LogWarning($"PCLaw.LateInitialize: cannot find excluding by one Tribe law [{excludedOneTribeNodeID}]");
                }
            }
            
            // The instance returned here is what ActivateUnlocks and DeactivateUnlocks toggle and
            // what tribe selection changes are pushed into. Later code tests it for absence before
            // using it.
            UnlockedTrait = TraitsManager.TraitsHolder.AddLawTrait(this, Asset.Data.UnlockedTrait);

            if (!Asset.Data.UnlockedBuildingMode.IsNullOrEmpty()) {
                foreach (string buildingModeID in Asset.Data.UnlockedBuildingMode) {
                    if (BuildingModesManager.GetState().BuildingModesByID.TryGetValue(buildingModeID, out PCBuildingModeInstance buildingMode)) {
                        UnlockedBuildingModes.Add(buildingMode);
                    } else {
                        Debug.LogWarning($"PCLaw.LateInitialize: cannot find unlocked building mode [{buildingModeID}]");
                    }
                }
            }

            // Dictionary.Add throws on a repeated key. Two rows naming the same combination type,
            // or two skill rows naming the same skill below, would stop LateInitialize partway.
            foreach (PCDataLawsTuple.IdeologiesBackingTuple ideologyBacking in Asset.Data.IdeologiesBacking) {
                if (Enum.TryParse(ideologyBacking.Item1, out EIdeologyCombinationType combinationType)) {
                    BackingEffectByCombinationType.Add(combinationType, (ideologyBacking.Item2, ideologyBacking.Item3));
                } else {
                    Debug.LogWarning($"PCLaw.LateInitialize: cannot find ideology combination type [{ideologyBacking.Item1}]");
                }
            }
            
            foreach (PCDataLawsTuple.SkillsNeededTuple skillNeeded in Asset.Data.SkillsNeeded) {
                if (CitizenManager.TryGetSkillById(skillNeeded.Item1, out PCCitizenSkill skill)) {
                    SkillsNeeded.Add(skill, skillNeeded.Item2);
                } else {
                    Debug.LogWarning($"PCLaw.LateInitialize: cannot find skill[{skillNeeded.Item1}] in {Asset.name}");
                }
            }
            ResourcesNeeded = ResourceSetFactory.Create(this);
            // Upkeep set built from the asset. The same set is charged once on establishment and
            // again on every interval by TakeResourcesOrSuspend.
            ResourcesNeeded.InitializeSetWithResources(Asset.Data.ResourcesNeeded, 1f, 1f);
            
            // Example: a non-instant law with no resources needed gets HasTicks false, so it never
            // registers as a time client and OnTick does not run for it.
            HasTicks = IsInstant || !ResourcesNeeded.IsEmpty();

            if (IsPerTribe) {
                // Lets a per-tribe law suspend itself when a selected tribe goes inactive. The
                // handler is removed in OnDestroy.
                CitizenManager.GetState().EventTribeActiveStatusChanged += OnTribeActivationChanged;
            }

            UnlockedBuildings = TraitsManager.GatherUnlockedBuildingsFromTrait(UnlockedTrait);
        }
        
        /// <summary>
        /// Clears the comments given on this law and makes every active tribe leader drop its
        /// cached advice for it. A tribe without a leader is logged as an error and skipped.
        /// </summary>
        private void refreshComments() {
            GivenCommentsData.Reset();
            foreach (PCCitizenTribe tribe in CitizenManager.GetActiveTribes()) {
                if (tribe.TribeLeader!=null) {
                    tribe.TribeLeader.ResetHashedAdvices(this);
                } else {
                    Debug.LogError($"Tribe [id={tribe.GetId()}, name={tribe.name}] has no lider assign");
                }
            }
        }

        /// <summary>
        /// Fires once CurrentTick passes TicksToIntervalAction, so the action runs every
        /// TicksToIntervalAction + 1 ticks. With 10, ticks 1 to 10 only count, and tick 11 runs the
        /// action and resets the counter to 0.
        /// </summary>
        public void OnTick(int tickFrequency) {
            CurrentTick++;
            if (CurrentTick > TicksToIntervalAction) {
                CurrentTick = 0;
                IntervalAction?.Invoke();
            }
        }

        /// <summary>
        /// Upkeep is taken only when the whole set is available. Otherwise nothing is taken and the
        /// law is suspended.
        /// </summary>
        private void TakeResourcesOrSuspend() {
            if (ResourceManager.HaveResources(ResourcesNeeded)) {
                ResourceManager.TakeResources(ResourcesNeeded, new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), $"Law: {Asset.Data.ID}"));
            } else {
                SuspendForLackOfResources();
            }
        }

        /// <summary>
        /// Per-tribe laws suspend by selecting no tribes, which TrySetLawForSelectedTribes routes
        /// to TrySuspend with cooldown. Other laws suspend directly with cooldown.
        /// </summary>
        private void SuspendForLackOfResources() {
            ResourcesCausedSuspension = true;
            if (IsPerTribe) {
                TrySetLawForSelectedTribes(new List<PCCitizenTribe>(), out bool succeeded);
            } else {
                TrySuspend(null, true);
            }

            // Every refusal path resets the flag to false, so it is still true here only when the
            // suspension went through, and only then is the player notified.
            if (ResourcesCausedSuspension) {
                SendLawResourcesEndedNotification();
            }
        }

        void AddExcludedByLaw(PCLaw excludedByLaw) {
            ExcludedByLaws.Add(excludedByLaw);
        }

        void AddExcludedAtOneTribeByLaw(PCLaw excludedByLaw) {
            ExcludedAtOneTribeByLaws.Add(excludedByLaw);
        }

        /// <summary>
        /// A null or empty upkeep set always passes. Otherwise the resource manager must hold the
        /// whole set.
        /// </summary>
        public bool IsResourcesNeededConditionPassed() {
            return ResourcesNeeded == null || ResourcesNeeded.IsEmpty()|| ResourceManager.HaveResources(ResourcesNeeded);
        }

        public bool IsSufficientInfluence() {
            return CitizenManager.InfluenceManager.Influence >= InfluenceCost;
        }

        /// <summary>
        /// Each needed skill must be met by at least one active tribe, not necessarily the same
        /// tribe for every skill. Example: tribe A meets skill X and tribe B meets skill Y, so the
        /// check passes. The first unmet skill sets the reason and stops the loop.
        /// </summary>
        public bool IsSkillsNeededConditionPassed(out string reason) {
            reason = "";
            if (SkillsNeeded.Count == 0) return true;
            IReadOnlyList<PCCitizenTribe> activeTribes = CitizenManager.GetActiveTribes();
            foreach (KeyValuePair<PCCitizenSkill, int> skillNeededKvp in SkillsNeeded) {
                string skillId = skillNeededKvp.Key.GetId();
                if (!activeTribes.Any(t => t.TribeSkills.HasSufficientSkillLvl(skillId, skillNeededKvp.Value))) {
                    reason = $"No active tribe with sufficient skill ({skillId}) level ({skillNeededKvp.Value})";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The conditional operator binds looser than ||, so this reads (no parents or all
        /// required) ? All : Any. With no parents, All over the empty list yields true.
        /// </summary>
        public bool ParentLawEstablishedConditionPassed => ParentLaws.Count == 0 
                                                           || AllParentsRequired 
                                                               ? ParentLaws.All(parentLaw => parentLaw.Established) 
                                                               : ParentLaws.Any(parentLaw => parentLaw.Established);

        /// <summary>
        /// Since IsLawInForce means established and not suspended, this passes only when no
        /// excluding law is established at all, whether it is in force or suspended.
        /// </summary>
        public bool LawExclusionConditionPassed =>  ExcludedByLaws.All(excludedByLaw => !excludedByLaw.IsLawInForce && !excludedByLaw.IsSuspended);

        /// <summary>
        /// A parent counts as excluded when GetEstablishedLawThatExcludesThisLaw finds an
        /// established law that excludes it. AllParentsRequired decides whether every parent or any
        /// parent must be excluded.
        /// </summary>
        public bool AnyParentLawExcluded =>
            AllParentsRequired
                ? ParentLaws.All(parentLaw => parentLaw.GetEstablishedLawThatExcludesThisLaw != null)
                : ParentLaws.Any(parentLaw => parentLaw.GetEstablishedLawThatExcludesThisLaw != null);
        public PCLaw GetEstablishedLawThatExcludesThisLaw =>
            ExcludedByLaws.FirstOrDefault(excludedByLaw => excludedByLaw.IsLawInForce || excludedByLaw.IsSuspended);

        public bool GetIsSeenByPlayer => IsSeenByPlayer;

        /// <summary>
        /// The event fires on every call, even when the value does not change.
        /// </summary>
        public void SetIsSeenByPlayer(bool value) {
            IsSeenByPlayer = value;
            EventNonSerializedLawSeenStateChanged?.Invoke(value);
        }

        public event Action<bool> EventNonSerializedLawSeenStateChanged;

        /// <summary>
        /// Pairs the hyperlink asset for a node of the law tree with this law's asset ID, which
        /// identifies the node.
        /// </summary>
        public KeyValuePair<PCHyperlinkAsset, string> GetHyperlinkData() {
            string hyperlinkInstanceID = Asset.Data.ID;
            PCDataHyperlinksTuple.EDestination destination = PCDataHyperlinksTuple.EDestination.LawTree;
            PCDataHyperlinksTuple.EChildDestination childDestination = PCDataHyperlinksTuple.EChildDestination.Node;
            return new KeyValuePair<PCHyperlinkAsset, string>(HyperlinkManager.GetHyperlinkAssetByDestination(destination, childDestination), hyperlinkInstanceID);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the reason and returns.
        /// ignoreBaseConditions skips the cooldown, parent, skill, influence and resource checks,
        /// but never the exclusion or required-building checks. A per-tribe law may pass while
        /// already established.
        /// </summary>
        public bool CanBeEstablished([CanBeNull] out string reason, IEnumerable<PCCitizenTribe> chosenTribes = null, bool ignoreBaseConditions = false) {
            reason = "";
            if (Established && !IsPerTribe) {
                reason = "is already established.";
                return false;
            }

            // The law manager decides the global cooldown between establishing laws.
            if (!LawManager.CanEstablishNewLaw() && !ignoreBaseConditions) {
                reason = "due to cooldown.";
                return false;
            }

            bool parentLawEstablishedConditionPassed = false;

            if (ParentLawEstablishedConditionPassed || ignoreBaseConditions) {
                parentLawEstablishedConditionPassed = true;
            } else {
                reason = AllParentsRequired ? "not all parents were unlocked." : "no parentLaw established.";
            }
            
            if(!parentLawEstablishedConditionPassed) return false;

            foreach (PCLaw excludedByLaw in ExcludedByLaws) {
                if (excludedByLaw.IsLawInForce || excludedByLaw.IsSuspended) {
                    reason = "excluding law " + excludedByLaw.GetId() + " established.";
                    return false;
                }
            }

            // Only per-tribe laws with a given tribe choice are checked here. The out lists are
            // discarded, and only the reason is kept.
            if (!NoExcludedLawsAtOneTribe(out string noExclusionReason, out List<PCCitizenTribe> tribesWithThisLaw, out PCLaw excludingLaw, chosenTribes)) {
                reason = noExclusionReason;
                return false;
            }

            if (!ignoreBaseConditions) {
                // The specific reason from the skill check is overwritten with this generic text.
                if (!IsSkillsNeededConditionPassed(out reason)) {
                    reason = "needed skill level not reached.";
                    return false;
                }

                if (!IsSufficientInfluence()) {
                    reason = "Insufficient influence.";
                    return false;
                }

                if (!IsResourcesNeededConditionPassed()) {
                    reason = "No enough resources.";
                    return false;
                }
            }

            if (!IsRequiredBuildingConditionPassed()) {
                reason = "No reuired building";
                return false;
            }


            return true;
        }

        /// <summary>
        /// Passes when there is no requirement, or when any listed building has an instance whose
        /// ClosureData is null. IDs missing from the building manager are logged and skipped, so a
        /// list of only unknown IDs fails.
        /// </summary>
        public bool IsRequiredBuildingConditionPassed() {
            if(Asset.Data.BuildingRequired.IsNullOrEmpty()) return true;
            foreach (string buildingID in Asset.Data.BuildingRequired) {
                if (!BuildingManager.GetState().BuildingById.TryGetValue(buildingID,out PCBuilding building)) {
                    Debug.LogError($"There is no building with id: {buildingID}");
                    continue;
                }

                if (building.BuildingInstances.Any(b => b.ClosureData == null)) return true;
            }

            return false;
        }

        public bool NoExcludedLawsAtOneTribe(out string reason,
            out List<PCCitizenTribe> tribesWithThisLaw,
            out PCLaw excludingLaw,
            IEnumerable<PCCitizenTribe> chosenTribes) {
            reason = "";
            excludingLaw = null;
            tribesWithThisLaw = new List<PCCitizenTribe>();
            // Non-per-tribe laws and calls without a choice pass with an empty tribe list and a
            // null law.
            if (!IsPerTribe || chosenTribes == null) {
                return true;
            }

            foreach (PCLaw excludedOneTribeByLaw in ExcludedAtOneTribeByLaws) {
                // Stops at the first per-tribe excluding law that already covers any chosen tribe.
                // Example: that law selects {A, B} and the choice is {B, C}, so B is returned and
                // named in the reason.
                tribesWithThisLaw = excludedOneTribeByLaw.SelectedTribes.Intersect(chosenTribes).ToList();
                if (tribesWithThisLaw.Any()) {
                    excludingLaw = excludedOneTribeByLaw;
                    reason = "excluding law " + excludedOneTribeByLaw.GetId() + " established for tribe "+tribesWithThisLaw.First().GetName();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A refusal is only logged. Callers receive false without the reason.
        /// </summary>
        public bool TryToEstablish(IEnumerable<PCCitizenTribe> chosenTribes = null, bool ignoreBaseConditions = false, bool skipIntroductionCosts = false) {
            if (!CanBeEstablished(out string reason, chosenTribes, ignoreBaseConditions)) {
                Debug.LogWarning($"PCLaw.TryToEstablish: law [{GetId()}] cannot be established because [{reason}]");
                return false;
            }

            Establish(chosenTribes, skipIntroductionCosts);
            return true;
        }
        
        void Establish(IEnumerable<PCCitizenTribe> chosenTribes = null, bool skipIntroductionCosts = false) {
            // Captured before Established is set, so telemetry is sent only when the law goes from
            // not established to established.
            bool wasEstablishedFirstTime = !Established;
            
            // Tribes are selected before the unlocks are activated, so the trait already carries
            // the chosen tribes when it turns on.
            TryChangeSelectedTribes(chosenTribes);

            Established = true;

            // skipIntroductionCosts skips both the charges and the backing statuses below. It is
            // also passed to the law manager's registration.
            if (!skipIntroductionCosts) {
                CitizenManager.InfluenceManager.AddInfluence(-InfluenceCost);
                ResourceManager.TakeResources(ResourcesNeeded, new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), "Law established: " + Asset.Data.ID));
            }

            ActivateUnlocks();
            RegisterTimeManagerClientIfHasTicks();
            EstablishActions();

            if (!skipIntroductionCosts) {
                AddIdeologyBackingStatuses();
                // Every active tribe goes through the per-tribe split, so selected tribes get the
                // selected backing and the rest get the unselected backing.
                AddPerTribeBackingStatuses(CitizenManager.GetActiveTribes());
            }

            LawManager.RegisterNewLawEstablished(this, skipIntroductionCosts);

            if (wasEstablishedFirstTime) {
                CallLawEstablishmentEventInTelemetry();
            }
        }

        /// <summary>
        /// Hook for subclasses. It runs after the unlocks are active and the time client is
        /// registered.
        /// </summary>
        protected virtual void EstablishActions() { }

        /// <summary>
        /// For each combination type listed, the active tribes with that ideology combination
        /// receive the matching backing status.
        /// </summary>
        void AddIdeologyBackingStatuses() {
            foreach (KeyValuePair<EIdeologyCombinationType, (int reaction, int statusDurration)> kvp in BackingEffectByCombinationType) {
                AddLawBackingStatuses(CitizenManager.GetActiveTribes().Where(t => t.GetIdeologyCombination() == kvp.Key), kvp.Value.reaction, kvp.Value.statusDurration);
            }
        }

        /// <summary>
        /// The given tribes are split by the current SelectedTribes. Each group gets the asset's
        /// selected or unselected backing pair, where Item1 is the backing and Item2 the duration.
        /// </summary>
        void AddPerTribeBackingStatuses(IEnumerable<PCCitizenTribe> alteredTribes) {
            if(!IsPerTribe) return;

            IEnumerable<PCCitizenTribe> selectedTribes = alteredTribes.Where(t=>SelectedTribes.Contains(t));
            IEnumerable<PCCitizenTribe> unselectedTribes = alteredTribes.Except(selectedTribes);
            if (!selectedTribes.IsNullOrEmpty()) {
                AddLawBackingStatuses(selectedTribes, Asset.Data.PerTribeBackingSelected.Item1, Asset.Data.PerTribeBackingSelected.Item2);
            }
            
            if (!unselectedTribes.IsNullOrEmpty()) {
                AddLawBackingStatuses(unselectedTribes, Asset.Data.PerTribeBackingUnselected.Item1, Asset.Data.PerTribeBackingUnselected.Item2);
            }
        }

        /// <summary>
        /// The sign picks the positive or negative status, and its absolute value is the amount.
        /// Example: -3 adds the negative backing status with amount 3. Zero adds nothing, inactive
        /// tribes are skipped, and tribe statuses are refreshed in every case.
        /// </summary>
        private void AddLawBackingStatuses(IEnumerable<PCCitizenTribe> tribes, int backing, int statusDuration) {
            string statusToAdd = backing > 0 ? Defaults.Data.PositiveLawBackingStatus :
                backing < 0 ? Defaults.Data.NegativeLawBackingStatus : "";
            if (!statusToAdd.IsNullOrEmpty()) {
                tribes.ForEach(t=> {
                    if (!t.IsActive()) return;
                    t.TribeStatusManager.AddTribeStatus(Mathf.Abs(backing), statusToAdd, statusDuration, this);
                }
                );
            }
            LawManager.GetState().RefreshTribesStatuses();
        }

        public void CallLawEstablishmentEventInTelemetry() {
            // Sends nothing until the telemetry host is initialized. The event carries the law ID,
            // the telemetry daytime and the current time-manager tick.
            if(!TelemetryManager.HostIsInitialized) return;
            object data = new { Daytime = TelemetryManager.Telemetry_Daytime, LawId = Asset.Data.ID, Tick = TimeManager.CurrentTick };
            TelemetryManager.TrySetEvent("law_established", data);
        }

        void RegisterTimeManagerClientIfHasTicks() {
            if (HasTicks) {
                TimeManager.RegisterClient(this);
            }
        }

        void UnregisterTimeManagerClientIfHasTicks() {
            if (HasTicks) {
                TimeManager.UnregisterClient(this);
            }
        }

        /// <summary>
        /// Entry point for per-tribe choices. A non-per-tribe law or a tribe count out of range is
        /// refused and clears ResourcesCausedSuspension. The out flag is set only on the
        /// establishing path.
        /// </summary>
        public bool TrySetLawForSelectedTribes(IEnumerable<PCCitizenTribe> chosenTribes, out bool succeededToEstablishLaw) {
            succeededToEstablishLaw = false;
            if (!CanSelectTribes(chosenTribes)) {
                ResourcesCausedSuspension = false;
                return false;
            }

            if (!Established) {
                succeededToEstablishLaw = TryToEstablish(chosenTribes);
                return succeededToEstablishLaw;
            }

            // A suspended law given tribes is retrieved with them. A suspended law given no tribes
            // falls through to TrySuspend, which refuses because it is already suspended.
            if (IsSuspended && !chosenTribes.IsNullOrEmpty()) {
                return TryRetrieve(chosenTribes);
            }

            if (chosenTribes.IsNullOrEmpty()) {
                return TrySuspend(chosenTribes);
            }
            // Established, in force and given a non-empty choice, so the selection is replaced
            // without suspending.
            SetLawForTribes(chosenTribes);
            return true;
        }

        //laws are per tribe 
        void SetLawForTribes(IEnumerable<PCCitizenTribe> chosenTribes) {
            System.Collections.ObjectModel.ReadOnlyCollection<PCCitizenTribe> oldSelectedTribes = SelectedTribes;
            TryChangeSelectedTribes(chosenTribes);

            HashSet<PCCitizenTribe> alteredTribes = new HashSet<PCCitizenTribe>(oldSelectedTribes);
            alteredTribes.SymmetricExceptWith(SelectedTribes);
            if (alteredTribes.Any()) {
                AddPerTribeBackingStatuses(alteredTribes); 
                LawManager.RegisterLawTribeSelectionChanged(this, alteredTribes.ToList());
            }
        }

        /// <summary>
        /// A non-negative asset value is used as is. A negative one counts back from the number of
        /// active tribes, with at least 1. Example: with 5 active tribes, -1 gives 4; with 1 active
        /// tribe, -1 gives 0, raised to 1.
        /// </summary>
        public int GetMaxTribesCountToSelect() {
            if (!IsPerTribe) {
                return 0;
            }
            int maxTribesCountToSelect = Asset.Data.MaxSelectedTribes;

            if (maxTribesCountToSelect >= 0) {
                return maxTribesCountToSelect;
            }
            int tribesCountMinusOne = CitizenManager.GetActiveTribes().Count + maxTribesCountToSelect;
            return tribesCountMinusOne > 0 ? tribesCountMinusOne : 1;
        }

        /// <summary>
        /// A negative minimum in the asset is treated as 0. Laws that are not per-tribe always
        /// return 0.
        /// </summary>
        public int MinTribesCountToSelect() {
            return IsPerTribe ? Math.Max(0, Asset.Data.MinSelectedTribes) : 0;
        }

        /// <summary>
        /// Only per-tribe laws take a tribe choice. An empty choice (which suspends the law) always
        /// passes; otherwise the number of chosen tribes must lie between MinTribesCountToSelect
        /// and GetMaxTribesCountToSelect.
        /// </summary>
        public bool CanSelectTribes(IEnumerable<PCCitizenTribe> chosenTribes) {
            if (!IsPerTribe) return false;
            if (chosenTribes.IsNullOrEmpty()) return true;
            // Duplicates count once, so the choice [A, A, B] counts as 2 tribes.
            int chosenTribesCount = chosenTribes.Distinct().Count();
            return chosenTribesCount >= MinTribesCountToSelect() && chosenTribesCount <= GetMaxTribesCountToSelect();
        }

        /// <summary>
        /// A null choice becomes an empty selection. The new selection is pushed into the unlocked
        /// trait when that trait either modifies tribe features or unlocks content. Other trait
        /// kinds are not told.
        /// </summary>
        void TryChangeSelectedTribes(IEnumerable<PCCitizenTribe> chosenTribes) {
            if (!IsPerTribe) return;
            SetSelectedTribes(chosenTribes is null ? new List<PCCitizenTribe>() : chosenTribes.ToList());

            if (!UnlockedTrait) return;
            if (UnlockedTrait is PCTraitInstanceModifyTribeFeature traitUnlock) {
                traitUnlock.ChangeAffectedTribes(SelectedTribes);
            } else if (UnlockedTrait is PCTraitInstanceUnlockContent contentUnlocker) {
                contentUnlocker.GetTraitContentUnlocker()?.ChangeAffectedTribes(SelectedTribes);
            }
        }
        
        private void Debug_Suspend() {
            if (IsPerTribe) {
                TrySetLawForSelectedTribes(new List<PCCitizenTribe>(), out bool succeeded);
            } else {
                TrySuspend(null, true);
            }
        }
        
        /// <summary>
        /// A refusal is logged and clears ResourcesCausedSuspension, which tells
        /// SuspendForLackOfResources not to send its notification.
        /// </summary>
        public bool TrySuspend(IEnumerable<PCCitizenTribe> chosenTribes = null, bool withCooldown = true) {
            if (!CanSuspend(out string reason)) {
                ResourcesCausedSuspension = false;
                Debug.LogWarning($"TrySuspend:law [{GetId()}] cannot be suspended because {reason}");
                return false;
            }

            Suspend(chosenTribes, withCooldown);
            return true;
        }

        public bool CanSuspend([CanBeNull] out string reason) {
            reason = "";
            if (!Established) {
                reason = "is not established.";
                return false;
            }
            
            // Per-tribe laws can always be suspended, because an empty choice is how they are
            // switched off. Other laws need the asset's Suspendable flag.
            if (!IsSuspendable && !IsPerTribe) {
                reason = "is not suspendable.";
                return false;
            }
            if (IsSuspended) {
                reason = "is already suspended.";
                return false;
            }
            return true;
        }


        void Suspend(IEnumerable<PCCitizenTribe> chosenTribes = null, bool withCooldown = true) {
            // Without cooldown, as on tribe deactivation or after loading, the law manager is told
            // that no tribes were altered.
            List<PCCitizenTribe> alteredTribes = withCooldown ? new List<PCCitizenTribe>(SelectedTribes) : new List<PCCitizenTribe>();
            if (IsPerTribe) {
                // Remembers the tribes selected before suspension so Retrieve can compare them
                // with its new choice.
                AlteredTribesDuringLawRetrieve.AddRange(SelectedTribes);
            }

            // A null choice clears the selection of a per-tribe law while it is suspended.
            TryChangeSelectedTribes(chosenTribes);

            IsSuspended = true;
            RetrieveCooldownOn = withCooldown;
            // Any running timer is unregistered first, so an earlier cooldown cannot later clear
            // the flag set here.
            ClearRetrieveCooldownTimer();
            
            if (withCooldown) {
                // The timer lasts the asset's Cooldown, and its callback ends the retrieve
                // cooldown.
                RetrieveCooldownTimer = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Cooldown, OnRetrieveCooldownEnded);
            }
            
            DeactivateUnlocks();
            SuspendActions();
            // The law manager is notified last, after the unlocks are off and the time client is
            // unregistered.
            LawManager.RegisterLawSuspension(this, alteredTribes);
        }

        /// <summary>
        /// The base suspension hook stops ticking. An override that does not call the base keeps
        /// the law registered as a time client.
        /// </summary>
        protected virtual void SuspendActions() {
            UnregisterTimeManagerClientIfHasTicks();
        }

        void OnRetrieveCooldownEnded(PCTimeTickBasedEvent timeTickBasedEvent) {
            RetrieveCooldownTimer = null;
            RetrieveCooldownOn = false;
        }

        void ClearRetrieveCooldownTimer() {
            if(RetrieveCooldownTimer != null) {
                RetrieveCooldownTimer.Unregister(OnRetrieveCooldownEnded);
            }
            RetrieveCooldownTimer = null;
        }

        public bool TryRetrieve(IEnumerable<PCCitizenTribe> chosenTribes = null) {
            // Only the first reason is logged. Not being suspended and an established excluding
            // law refuse without adding a reason.
            if (!CanRetrieve(out List<string> reasons)) {
                Debug.LogWarning($"TryRetrieve:law [{GetId()}] cannot be retrieved because {reasons.FirstOrDefault()}");
                return false;
            }
            
            Retrieve(chosenTribes);
            return true;
        }

        /// <summary>
        /// Collects every failing check instead of stopping at the first. Only the cooldown and
        /// resource failures add localized text.
        /// </summary>
        public bool CanRetrieve(out List<string> reasons) {
            bool result = true;
            reasons = new List<string>();

            if (RetrieveCooldownOn) {
                reasons.Add(LocalizationStaticKeys.LAW_Law_Warning_RetrieveCooldownIsOn.GetTranslationFromId());
                result = false;
            }

            if (!IsSuspended) {
                result = false;
            }
            
            if (!LawExclusionConditionPassed) {
                result = false;
            }

            if (!IsResourcesNeededConditionPassed()) {
                Dictionary<string, string> argsDictionary = new Dictionary<string, string>();
                string resourcesNotEnough = "";
                int addedResourcesCount = 0;
                // Lists each resource held in a smaller amount than needed, joined by ", ".
                // Example: short on two resources gives "name1, name2" as the Resources argument.
                foreach (KeyValuePair<PCResource, int> kvp in ResourcesNeeded.ValueByResource) {
                    if (ResourceManager.GetResourceAmount(kvp.Key.GetId()) < kvp.Value) {
                        if (addedResourcesCount > 0) {
                            resourcesNotEnough += ", ";
                        }
                        resourcesNotEnough += kvp.Key.GetNameKey.GetTranslationFromId();
                        addedResourcesCount++;
                    }
                }
                argsDictionary.Add("Resources", resourcesNotEnough);
                if (resourcesNotEnough != "") {
                    reasons.Add(LocalizationStaticKeys.LAW_Law_Warning_NeedsMoreOfAResource.GetTranslationFromId(argsDictionary));
                }

                result = false;
            }

            return result;
        }

        /// <summary>
        /// The order mirrors Suspend in reverse. The selection and flag change first, then the
        /// unlocks and ticking come back, and the law manager is told last.
        /// </summary>
        void Retrieve(IEnumerable<PCCitizenTribe> chosenTribes = null) {
            TryChangeSelectedTribes(chosenTribes);
            IsSuspended = false;

            ActivateUnlocks();
            RetrieveActions();

            if (IsPerTribe) {
                // Toggling turns the set into the symmetric difference of the tribes before
                // suspension and the new choice. Example: {A, B} before and {B, C} now give {A,
                // C}, so C gets the selected backing and A the unselected backing.
                foreach (PCCitizenTribe tribe in chosenTribes ?? Enumerable.Empty<PCCitizenTribe>()) {
                    if (AlteredTribesDuringLawRetrieve.Contains(tribe)) {
                        AlteredTribesDuringLawRetrieve.Remove(tribe);
                    } else {
                        AlteredTribesDuringLawRetrieve.Add(tribe);
                    }
                }
                AddPerTribeBackingStatuses(AlteredTribesDuringLawRetrieve);
                AlteredTribesDuringLawRetrieve.Clear();
            }
            
            LawManager.RegisterLawRetrieval(this);
            ResourcesCausedSuspension = false;
        }

        /// <summary>
        /// The base retrieval hook restarts ticking for laws with HasTicks.
        /// </summary>
        protected virtual void RetrieveActions() {
            RegisterTimeManagerClientIfHasTicks();
        }

        /// <summary>
        /// Turns on the trait and building-mode perks. DeactivateUnlocks undoes exactly the same
        /// set, and the two are called on establish or retrieve and on suspend.
        /// </summary>
        protected void ActivateUnlocks() {
            if (UnlockedTrait) {
                TraitsManager.ActivateTraits(new List<PCTraitInstance>() { UnlockedTrait });
            }

            foreach (PCBuildingModeInstance buildingMode in UnlockedBuildingModes) {
                buildingMode.UnlockPerkState();
            }
        }

        protected void DeactivateUnlocks() {
            if (UnlockedTrait) {
                TraitsManager.DeactivateTraits(new List<PCTraitInstance>() { UnlockedTrait });
            }
            foreach (PCBuildingModeInstance buildingMode in UnlockedBuildingModes) {
                buildingMode.LockPerkState();
            }
        }

        /// <summary>
        /// A law that is not per-tribe, once in force, applies to every tribe. A per-tribe law
        /// applies only to its selected tribes.
        /// </summary>
        public bool IsLawInForceForTribe(PCCitizenTribe tribe) {
            if (!IsLawInForce) {
                return false;
            }
            return IsPerTribe ? SelectedTribes.Contains(tribe) : true;
        }

        /// <summary>
        /// Acts only when a selected tribe of a per-tribe law becomes inactive. The law is then
        /// suspended without cooldown, so it can be retrieved at once.
        /// </summary>
        void OnTribeActivationChanged(PCCitizenTribe tribe) {
            if(!IsPerTribe || tribe.IsActive() || !SelectedTribes.Contains(tribe)) return;
            TrySuspend(null, false);
        }

        /// <summary>
        /// Sends an alarming log naming the law, with this law as its source.
        /// </summary>
        void SendLawResourcesEndedNotification() {
            PCNotificationLog nonSeenLawLogData =  NotificationManager
                .CreateNotificationObject<PCNotificationLog> (LocalizationStaticKeys.LOGS_Log_LawSuspension_NotEnoughResources , Defaults.CommonVisualDefinition.LawIcon, ENotificationType.LawResourcesEnded,
                    new Dictionary<string, string>{{"Law", Asset.Data.NameKey.GetTranslationFromId()}}).AsAlarming().SetSource(this);
            NotificationManager.SendLog(nonSeenLawLogData);
        }

        public override void OnDestroy() {
            // The handler removal and time-client unregistration run only when the game controller
            // allows it. base.OnDestroy always runs.
            if (PCGameController.CanExecuteOnDestroyMethod(this)) {
                if (IsPerTribe) {
                    CitizenManager.GetState().EventTribeActiveStatusChanged -= OnTribeActivationChanged;
                }
                UnregisterTimeManagerClientIfHasTicks();
            }
            base.OnDestroy();

        }

        protected override void HandleDeserialization(StreamingContext context) {
            base.HandleDeserialization(context);
            // Defers the inactive-tribe check until the whole game is loaded, because tribe states
            // may not be restored yet during deserialization.
            lock (GameManager) {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// Removes itself, so it runs once per load. It suspends without cooldown if any selected
        /// tribe is no longer active.
        /// </summary>
        void OnGameLoaded() {
            GameManager.EventGameLoaded -= OnGameLoaded;
            if(SelectedTribes.Any(t=> !t.IsActive())) TrySuspend(null, false);
        }

        /// <summary>
        /// Both leaders' tribes need a backing entry. Backings agree when they have the same sign,
        /// or when both are zero. Examples: 2 and 5 agree, -1 and 3 disagree, 0 and 0 agree, 0 and
        /// 4 disagree.
        /// </summary>
        bool CompatibleBaking(PCCitizenLeader leader1, PCCitizenLeader leader2) {
            if (!BackingEffectByCombinationType.TryGetValue(leader1.Tribe.GetIdeologyCombination(), out (int reaction, int statusDurration) leader1backing)) {
                return false;
            }

            if (!BackingEffectByCombinationType.TryGetValue(leader2.Tribe.GetIdeologyCombination(), out (int reaction, int statusDurration) leader2backing)) {
                return false;
            }

            if (leader1backing.reaction * leader2backing.reaction > 0) {
                return true;
            }

            if (leader1backing.reaction == 0 && leader2backing.reaction == 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tribes whose ideology combination has no entry get 0.
        /// </summary>
        public int GetBackingPerTribe(PCCitizenTribe tribe) {
            if (!BackingEffectByCombinationType.TryGetValue(tribe.GetIdeologyCombination(),
                out (int reaction, int statusDurration) tribleBacking)) {
                return 0;
            }
            return tribleBacking.reaction;
        }

        public bool DidLeaderGetComment(PCCitizenLeader leader) {
            return GivenCommentsData.ContainsAdviceOfLeader(leader);
        }

        /// <summary>
        /// Agreement and disagreement both count only once leader2 has already commented on this
        /// law.
        /// </summary>
        public bool DoLeaderAgreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) {
            return CompatibleBaking(leader1, leader2) && DidLeaderGetComment(leader2);
        }

        public bool DoLeaderDisagreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) {
            return !CompatibleBaking(leader1, leader2) && DidLeaderGetComment(leader2);
        }

        /// <summary>
        /// Fills the localization arguments for the description. The unlocked trait's localized
        /// parameters are then merged in and overwrite any argument with the same key.
        /// </summary>
        public string GetDescription() {
            Dictionary<string,string> argsDictionary = new Dictionary<string, string>();
            argsDictionary["BuildingName"] = GetBuildingsToUnlockNames(out int buildingsCount);
            argsDictionary["LockedName"] = GetExcludedLawsNames();
            argsDictionary["ResourceBuildingNames"] = GetBuildingTypeNameForUnlockedModes();
            argsDictionary["NightShiftDuration"] = Defaults.NightShiftPercentOfWorkshift.ToString();
            
            if (!UnlockedBuildings.IsNullOrEmpty()) {
                for (int i = 0; i < UnlockedBuildings.Count; i++) {
                    // The first building uses the key LeisureNeedsChange, and later ones append
                    // their position: the second uses LeisureNeedsChange2, the third
                    // LeisureNeedsChange3.
                    argsDictionary["LeisureNeedsChange" + (i > 0 ? (i + 1).ToString() : "")]
                        = UnlockedBuildings[i].GetNeedsChangeValue(out buildingsCount).ToString();
                }
            }


            if (!UnlockedTrait) {
                return Asset.Data.DescriptionTechnicalKey.GetTranslationFromId(argsDictionary);
            }

            foreach (KeyValuePair<string, string> kvp in UnlockedTrait.Trait.LocalizedParams) {
                argsDictionary[kvp.Key] = kvp.Value;
            }
            
            // For this one trait, Value1 is scaled by the difficulty unrest multiplier and rounded
            // half up. Example: 10 times 1.25 is 12.5, and adding 0.5 and casting gives 13.
            if (UnlockedTrait.Trait.Asset.Data.ID == "LawTraitMartialLaw"
                && argsDictionary.TryGetValue("Value1", out string value1)
                && int.TryParse(value1, out int unrestValue)) {

                int unrestModified = (int)(unrestValue * Defaults.DifficultyLevelUnrestMultiplicator() + 0.5f);

                argsDictionary["Value1"] = unrestModified.ToString();
            }
            
            return Asset.Data.DescriptionTechnicalKey.GetTranslationFromId(argsDictionary);
        }

        /// <summary>
        /// Joins the translated names of the buildings from the unlocked trait with ", ", and
        /// reports their count.
        /// </summary>
        private string GetBuildingsToUnlockNames(out int buildingsCount) {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            int addedCounter = 0;
            List<PCBuilding> buildings = UnlockedBuildings;
            foreach (PCBuilding building in buildings) {
                if (addedCounter != 0) {
                    result.Append(", ");
                }

                result.Append(building.GetNameKey().GetTranslationFromId());
                addedCounter++;
            }

            buildingsCount = buildings.Count;
            return result.ToString();
        }

        /// <summary>
        /// Joins the translated names of the laws this law excludes, in asset order.
        /// </summary>
        private string GetExcludedLawsNames() {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            int addedCounter = 0;
            foreach (PCLaw law in ExcludingLaws)
            {
                if(addedCounter != 0)
                {
                    result.Append(", ");
                }
                result.Append(law.Asset.Data.NameKey.GetTranslationFromId());
                addedCounter++;
            }
            return result.ToString();
        }

        /// <summary>
        /// For each mode unlocked by the trait, appends every building whose production modes
        /// contain it. A building that produces two of the modes is appended once per mode.
        /// </summary>
        private string GetBuildingTypeNameForUnlockedModes() {
            List<PCBuildingModeInstance> modes = GatherUnlockedBuildingModesFromTrait();
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            int addedCounter = 0;
            foreach (PCBuildingModeInstance modeInstance in modes) {
                foreach (PCBuilding building in BuildingManager.GetState().BuildingById.Values) {
                    if (building.Asset.Data.ProductionModes.Contains(modeInstance.GetId())) {
                        if(addedCounter != 0)
                        {
                            result.Append(", ");
                        }
                        result.Append(building.GetNameKey().GetTranslationFromId());
                        addedCounter++;
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Uses the first trait in the unlocked trait's tree whose functional type adds modes. Its
        /// target IDs are mapped to building-mode instances, and unknown IDs are skipped.
        /// </summary>
        public List<PCBuildingModeInstance> GatherUnlockedBuildingModesFromTrait() {
            if(UnlockedTrait == null) {
                return new List<PCBuildingModeInstance>();
            }

            PCTraitInstance traitLinkerInstance = CheckTraitForBuildingModeUnlocks(UnlockedTrait);
            if (traitLinkerInstance) {
                List<PCBuildingModeInstance> buildingModes = new List<PCBuildingModeInstance>();
                foreach (string modeID in traitLinkerInstance.TargetIDs) {
                    if(BuildingModesManager.GetState().BuildingModesByID.ContainsKey(modeID)) {
                        buildingModes.Add(BuildingModesManager.GetState().BuildingModesByID[modeID]);
                    }
                }
                return buildingModes;
            }
            
            return new List<PCBuildingModeInstance>();
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children and returns the first
        /// match, or null when none is found.
        /// </summary>
        private PCTraitInstance CheckTraitForBuildingModeUnlocks(VMScriptableObject traitInstance) {
            if (traitInstance is PCTraitInstance castedTrait &&
                castedTrait.FunctionalType == PCDataTraitsTuple.EFunctionalType.AddMode) {
                return castedTrait;
            }

            foreach (VMScriptableObject childTrait in traitInstance.Children) {
                PCTraitInstance foundTraitUnlonker = CheckTraitForBuildingModeUnlocks(childTrait);
                if (foundTraitUnlonker) {
                    return foundTraitUnlonker;
                }
            }

            return null;
        }

        public void ClearConditionContext() {
        }

        public string GetContextId() {
            return Asset.Data.ID;
        }
        /// <summary>
        /// The tribe, leader, actor and cluster accessors below forward to the pooled Context
        /// created in Initialize.
        /// </summary>
        public List<int> GetTribeKeys() {
            return Context.GetTribeKeys();
        }

        public PCCitizenTribe GetTribe(int id) {
            return Context.GetTribe(id);
        }

        public void SetTribe(int id, PCCitizenTribe tribe) {
            Context.SetTribe(id, tribe);
        }

        public List<int> GetLeaderKeys() {
            return Context.GetLeaderKeys();
        }

        public PCCitizenLeader GetLeader(int id) {
            return Context.GetLeader(id);
        }

        public void SetLeader(int id, PCCitizenLeader leader) {
            Context.SetLeader(id, leader);
        }

        public List<int> GetActorKeys() {
            return Context.GetActorKeys();
        }

        public PCActorInstance GetActor(int id) {
            return Context.GetActor(id);
        }

        public void SetActor(int id, PCActorInstance actor) {
            Context.SetActor(id, actor);
        }

        public bool IsAnyActorAssigned() {
            return Context.IsAnyActorAssigned();
        }

        public List<int> GetClusterKeys() {
            return Context.GetClusterKeys();
        }

        public PCCluster GetCluster(int id) {
            return Context.GetCluster(id);
        }

        public void SetCluster(int id, PCCluster leader) {
            Context.SetCluster(id, leader);
        }

        /// <summary>
        /// Explicit interface member that returns the same ID as the base GetId.
        /// </summary>
        string ITraitHolder.GetId() => GetId();
    }
}
