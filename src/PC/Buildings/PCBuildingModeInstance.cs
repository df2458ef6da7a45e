/*
 * Holds the runtime state of one building mode. Initialize copies the perk lock from the asset,
 * builds the default and working resource sets, and creates a trait manager only when the asset
 * asks for one. InitializePreferredSlotsSkills must run after citizen skills exist, and
 * LateInitialize runs after that. Buildings register and unregister as they switch the mode on or
 * off. The first registration activates traits and reports community-wide activity, and the set
 * becoming empty reverses this. Every call also reports per-building activity to the modes
 * manager. Lock changes go out through an event and the modes manager.
 */
using Newtonsoft.Json;
using PC.Achievements;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.TechTree;
using PC.Traits;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PC.Buildings
{
    public class PCBuildingModeInstance : IXRANEX.VMAssetInstance<PCBuildingModeAsset, PCDataBuildingsModesTuple, PCBuildingModeInstance>, IPerkLock, ITraitHolder
    {
        [Zenject.Inject] private PCResourceSet.Factory      ResourceSetFactory;
        [Zenject.Inject] private PCCitizenManager           CitizenManager;
        [Zenject.Inject] private PCDefaults                 Defaults;
        [Zenject.Inject] private PCBuildingModesManager     BuildingModesManager;
        [Zenject.Inject] private PCAchievementsManager      AchievementsManager;

        [field: SerializeField]  [field: JsonProperty(PropertyName = "EPU")] public event Action<IPerkLock> EventPerkLockUnlocked;
        [field: SerializeField]  [field: JsonProperty(PropertyName = "DR")]  public PCResourceSet      DefaultResources         { get; private set; }
        [field: SerializeField]  [field: JsonProperty(PropertyName = "R")]   public PCResourceSet      Resources                { get; private set; }
        /// <summary>
        /// Copied from the asset in Initialize, then changed only through SetPerkLockState so that
        /// the lock events stay in step.
        /// </summary>
        [SerializeField]    [JsonProperty(PropertyName = "PL")] private bool                    PerkLock                 = false;

        [field: SerializeField][field: JsonProperty(PropertyName = "MTM")] public PCTraitsManagerMode ModeTraitsManager { get; private set; }
        /// <summary>
        /// Not saved to JSON; it is rebuilt from the asset's ProductionSlotsSkills entries by
        /// InitializePreferredSlotsSkills.
        /// </summary>
        [field: SerializeField][field: JsonIgnore] public Dictionary<PCCitizenSkill, int> ProductionSlotsBySkills { get; private set; }


        public IReadOnlyCollection<PCBuildingInstance> BuildingInstancesWithActiveMode => _BuildingInstancesWithActiveMode;
        /// <summary>
        /// A set, so each building counts once; its size going between 0 and 1 drives
        /// community-wide activation and deactivation.
        /// </summary>
        [SerializeField][JsonProperty(PropertyName = "BIWAM")] private HashSet<PCBuildingInstance> _BuildingInstancesWithActiveMode = new HashSet<PCBuildingInstance>();

        [NonSerialized] private HashSet<PCResourceDeposit> _FunctionDepositsCache;
        public IReadOnlyCollection<PCResourceDeposit> FunctionDeposits
        {
            get
            {
                // Filled lazily on first access from the deposit manager using the asset's deposit
                // list. The cache is not serialized, so it is recomputed after a load.
                _FunctionDepositsCache ??= (PCResourceDepositManager.Instance as PCResourceDepositManager).GetFilteredDeposits(Asset.Data.FunctionDepositList);

                return _FunctionDepositsCache;
            }
        }
        
        /// <summary>
        /// Null means not computed yet; after the first read it holds the result for the lifetime
        /// of the object.
        /// </summary>
        [NonSerialized] private bool? _HasAnyFunctionDepositCollectedOnlyByBuildingCache;
        public bool HasAnyFunctionDepositCollectedOnlyByBuilding
        {
            get
            {
                if (_HasAnyFunctionDepositCollectedOnlyByBuildingCache.HasValue)
                    return _HasAnyFunctionDepositCollectedOnlyByBuildingCache.Value;
                
                // Preset to false, so an empty deposit list caches false without entering the
                // loop.
                _HasAnyFunctionDepositCollectedOnlyByBuildingCache = false;

                foreach (PCResourceDeposit resourceDeposit in FunctionDeposits)
                {
                    if(resourceDeposit.Asset.Data.CollectedOnlyByBuilding)
                    {
                        _HasAnyFunctionDepositCollectedOnlyByBuildingCache = true;
                        break;
                    }
                }

                return _HasAnyFunctionDepositCollectedOnlyByBuildingCache.Value;
            }
        }
        

        public override void Initialize(PCBuildingModeAsset asset)
        {
            base.Initialize(asset);

            PerkLock = Asset.Data.PerkLock;

            //Prod rate mult
            DefaultResources = ResourceSetFactory.Create(this);
            // The difficulty-based production multiplier applies only when the data flag is set;
            // otherwise the resource amounts are used at factor 1.
            float prodRateMultipliedForDifficultyLevel = Asset.Data.MultiplicateFunctionResourcesListForDifficultyLvl ? Defaults.ProductionRateMultiplicator() : 1f;
            DefaultResources.InitializeSetWithResources(Asset.Data.FunctionResourcesList, prodRateMultipliedForDifficultyLevel, 1f);
            // Resources is a separate set that starts with the contents of DefaultResources at
            // factor 1, so the defaults remain available next to the working values.
            Resources = ResourceSetFactory.Create(this);
            Resources.AddFromAnother(DefaultResources, 1f, false);

            // Modes that fail this test keep ModeTraitsManager unset, which is why later members
            // check it before use.
            if (Asset.ShouldHaveModeTraitsManager())
            {
                ModeTraitsManager = GenericFactory.Create<PCTraitsManagerMode>(this);
                ModeTraitsManager.Initialize(this);

            }
        }

        public void InitializePreferredSlotsSkills()
        {
            ProductionSlotsBySkills = new Dictionary<PCCitizenSkill, int>();
            foreach (string productionSlot in Asset.Data.ProductionSlotsSkills)
            {
                string[] slotsSkillData = PCBuilding.SplitSlotsSkillData(productionSlot);
                // Each entry splits into a skill ID and a count. An unknown skill ID, a
                // non-numeric count or a repeated skill throws, so this must run only after
                // citizen skills are initialized.
                ProductionSlotsBySkills.Add(CitizenManager.GetState().SkillsById[slotsSkillData[0]], int.Parse(slotsSkillData[1]));
            }
        }

        public void LateInitialize()
        {
            if (ModeTraitsManager)
            {
                ModeTraitsManager.LateInitialize();
            }
        }

        public void RegisterToBuildingInstancesWithActiveMode(PCBuildingInstance buildingInstance)
        {
            // Traits activate and community activity is reported only on the change from zero to
            // one building. Example: registering A then B activates on A only, while B gets just
            // the per-building notice.
            bool added = _BuildingInstancesWithActiveMode.Add(buildingInstance);
            // Registering a building that is already in the set adds nothing, so
            // activation is not repeated.
            if (added && _BuildingInstancesWithActiveMode.Count == 1)
            {
                if (ModeTraitsManager)
                {
                    ModeTraitsManager.ActivateTraits();
                }

                BuildingModesManager.NotifyModeActivityChangedInCommunity(this, true);
                //Achievement:
                if(Asset.IsResourceProductionMode && Asset.IsUsingEnergy)
                {
                    // Granted when a mode that produces resources and consumes energy becomes
                    // active anywhere in the community.
                    AchievementsManager.UnlockAchievement("ach_industrial_revolution");
                }
            }

            // Sent on every call, including when the building was already registered.
            BuildingModesManager.NotifyModeActivityChangedInBuilding(this, buildingInstance);
        }

        public void UnregisterFromBuildingInstancesWithActiveMode(PCBuildingInstance buildingInstance)
        {
            _BuildingInstancesWithActiveMode.Remove(buildingInstance);
            // Runs whenever the set ends up empty, including when the removed building was not in
            // the set.
            if(!_BuildingInstancesWithActiveMode.Any())
            {
                if (ModeTraitsManager)
                {
                    ModeTraitsManager.DeactivateTraits();
                }

                BuildingModesManager.NotifyModeActivityChangedInCommunity(this, false);
            }

            
            BuildingModesManager.NotifyModeActivityChangedInBuilding(this, buildingInstance);
        }

        public PCDataBuildingsModesTuple.EFunctionType FunctionType => Asset.Data.FunctionType;

        public string NameKey => Asset.Data.NameKey;

        public string DescriptionKey => Asset.Data.DescriptionKey;

        public bool IsResourceProductionMode => Asset.IsResourceProductionMode;

        public bool IsUsingMaterials => Asset.IsUsingMaterials;

        public bool HasAnyFunctionDeposit => Asset.HasAnyFunctionDeposit;

        public bool HaveRange => Asset.HaveRange;

        public int GetProductionPoints()
        {
            // Base points come from the defaults for the asset value. The trait modifier is
            // floored at 0.1, or is 1 without a trait manager. Example: base 20 with modifier 0.05
            // gives round(20 × 0.1) = 2.
            return Mathf.RoundToInt(Defaults.FunctionProductionPoints(Asset.Data.FunctionProductionPoints) * Mathf.Max(0.1f, ModeTraitsManager ? ModeTraitsManager.ProductionPointsModifier : 1f));
        }

        /// <summary>
        /// Event lock is when the mode is locked due to events. Perk lock is when the mode is locked due to the tech tree.
        /// </summary>
        public bool IsLocked(PCBuildingFunctionAbstract buildingFunction)
        {
            // Without a building function the asset's static EventLock is used; otherwise the
            // function's current event-lock state is used. The perk lock can lock the mode in
            // either case.
            return (buildingFunction == null ? Asset.Data.EventLock : buildingFunction.EventLockState)
                    || PerkLock;
        }

        public bool IsPerkLocked()
        {
            return PerkLock;
        }

        public void UnlockPerkState()
        {
            SetPerkLockState(false);
        }

        public void LockPerkState()
        {
            SetPerkLockState(true);
        }

        private void SetPerkLockState(bool newPerkLockState)
        {
            // Returning early keeps the event and manager notification from firing when the state
            // does not change. When it does change, the event is raised for both locking and
            // unlocking.
            if (PerkLock == newPerkLockState)
                return;

            PerkLock = newPerkLockState;
            EventPerkLockUnlocked?.Invoke(this);
            NotifyLockChanged();
        }

        public void NotifyLockChanged()
        {
            BuildingModesManager.NotifyBuildingModeLockChanged(this);
        }

        /// <summary>
        /// Both interfaces declare GetId, so both are mapped explicitly to the base asset-instance
        /// ID.
        /// </summary>
        string IPerkLock.GetId() => base.GetId();
        string ITraitHolder.GetId() => base.GetId();

    }
}
