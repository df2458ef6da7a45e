/*
 * Creates and owns the runtime law objects, runs the shared cooldown between establishing laws,
 * and passes law lifecycle changes to its state, which raises the events. Initialize builds one
 * law object per asset, keyed by ID, and registers for multicycle ticks. LateInitialize must
 * follow it: it late-initializes every law and establishes the current scenario's starting laws.
 * The manager also reloads both asset sets from their worksheets and unlocks an achievement when
 * the community law is established.
 */
using PC.Scenarios;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using PC.PCInput;
using PC.ContentLock;
using PC.Citizens;
using PC.Achievements;

namespace PC.Laws
{
    [CreateAssetMenu(fileName = "PCLawManager", menuName = "PC/Laws/LawManager")]
    public class PCLawManager : PCManagerWithState<PCLawManagerState>, ITimeClient, IModableManager
    {
        [SerializeField] private PCLawAssetSet LawAssetSet = null;
        [SerializeField] private PCLawTreeLayoutAssetSet LawTreeLayoutAssetSet = null;
        
        public PCLawTreeLayoutAsset LayoutAsset;

        [Inject] private ITimeManager TimeManager;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] public IInputManager InputManager;
        [Inject] private PCContentLockManager ContentLockManager;
        [Inject] private PCAchievementsManager AchievementsManager;

        public Dictionary<string, CategoryData> Categories = new Dictionary<string, CategoryData>();

        [System.Serializable]
        [IXRANEX.JsonIgnoreSerialization]
        public class CategoryData
        {
            public string LocalizationKey;
            public Color Color;
            public Sprite BackgroundImage;
        }
        public override List<IXRANEX.VMAbstractAssetSet> GetAssetSets() => new()
        {
            LawAssetSet,
            LawTreeLayoutAssetSet
        };

        /// <summary>
        /// A cached three-way flag: -1 means not yet computed, 0 means the law is absent and 1
        /// means it is present. It is worked out on first read from LawsById, so a read before
        /// Initialize fills that dictionary would cache 0 for good.
        /// </summary>
        private int _DistrictAdministrationSupported = -1;

        public bool DistrictAdministrationSupported
        {
            get
            {
                if(_DistrictAdministrationSupported == -1)
                {
                    _DistrictAdministrationSupported = RuntimeState.LawsById.TryGetValue(GetLawAssetSet().DistrictAdministration.Data.ID, out PCLaw law) ? 1 : 0;
                }
                return _DistrictAdministrationSupported == 1;
            }
        }

        public void Initialize()
        {
            foreach(var lawAsset in LawAssetSet.GetAssets())
            {
                // The asset's Instant flag decides whether the self-revoking subclass is created.
                PCLaw law = lawAsset.Data.Instant ? GenericFactory.Create<PCLawInstant>(RuntimeState, "Laws") :
                                                    GenericFactory.Create<PCLaw>(RuntimeState, "Laws");
                law.Initialize(lawAsset);
                // Dictionary.Add throws on a duplicate ID, so every law asset needs a unique ID.
                RuntimeState.LawsById.Add(law.GetId(), law);
            }
            // Registration for ticks comes only after every law object exists.
            TimeManager.RegisterClient(this, (int)ETimeManager_Frequency.Multicycle);
        }

        public void LateInitialize()
        {
            bool removeLawTreeContentLock = false;
            foreach(var law in RuntimeState.LawsById.Values)
            {
                law.LateInitialize();
                // A law qualifies only when a scenario is set and the law is not per tribe. It
                // must then share a tag with the scenario's starting laws or have its ID listed
                // there. The inner scenario test repeats the outer one, so the tag check decides
                // in practice.
                if(ScenarioManager.ScenarioToRun && !law.IsPerTribe && 
                    ((ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.StartingLaws.Intersect(law.Tag).Count() > 0 : true) ||
                    ScenarioManager.ScenarioToRun.StartingLaws.Contains(law.GetId())))
                {
                    removeLawTreeContentLock = true;
                    // Starting laws skip base conditions and introduction costs.
                    law.TryToEstablish(ignoreBaseConditions: true, skipIntroductionCosts: true);
                }
            }
            if (removeLawTreeContentLock)
            {
                // Establishing any starting law is enough to lift the law tree content lock.
                ContentLockManager.RemoveContentLock(PCContentLockManagerState.EContentLockType.LawTree);
            }
            // Zeroing comes after the loop, so the game starts with no establishing cooldown,
            // whatever the loop left behind.
            if(GetState().Cooldown != 0)
            {
                GetState().ZeroCooldown();
            }
        }

        public void OnTick(int tickFrequency)
        {
            if(RuntimeState.Cooldown > 0)
            {
                // The cooldown drops by the tick frequency and is then clamped, so a cooldown of 3
                // with a frequency of 5 goes to -2 and then to 0.
                RuntimeState.Cooldown -= tickFrequency;
            }
            if(RuntimeState.Cooldown < 0)
            {
                RuntimeState.Cooldown = 0;
            }
        }

        public bool CanEstablishNewLaw()
        {
            // A new law is allowed only when the cooldown is exactly zero, which the clamp in
            // OnTick lets it reach.
            return RuntimeState.Cooldown == 0;
        }

        internal void RegisterNewLawEstablished(PCLaw law, bool ignoreCooldown = false)
        {
            RuntimeState.RegisterNewLawEstablished(law, ignoreCooldown);
            // The achievement check runs after the state has already set the cooldown and raised
            // the establishment event.
            TryUnlockAchievement_LawOfCommunity(law.GetId());
        }

        internal void RegisterLawRevoke(PCLaw law)
        {
            RuntimeState.RegisterLawRevoke(law);
        }

        internal void RegisterLawSuspension(PCLaw law, List<PCCitizenTribe> prevChosenTribes)
        {
            RuntimeState.RegisterLawSuspension(law, prevChosenTribes);
        }

        internal void RegisterLawRetrieval(PCLaw law)
        {
            RuntimeState.RegisterLawRetrieval(law);
        }

        internal void RegisterLawTribeSelectionChanged(PCLaw law, List<PCCitizenTribe> changedTribes)
        {
            RuntimeState.RegisterLawTribeSelectionChanged(law, changedTribes);
        }

        public bool TryGetLawById(string id, out PCLaw law)
        {
            return RuntimeState.LawsById.TryGetValue(id, out law);
        }

        public bool DEBUG_ActivateLaw(string lawID)
        {
            if (GetState().LawsById.TryGetValue(lawID, out PCLaw law))
            {
                Debug.Log($"DEBUG: Law {lawID} requested!");
                return law.TryToEstablish(ignoreBaseConditions: true, skipIntroductionCosts: true);
            }
            return false;
        }

        public bool DEBUG_TrySetLawForSelectedTribes(string lawId, List<PCCitizenTribe> chosenTribes)
        {
            // This short-circuits, so an unknown ID or a law that is not per tribe returns false
            // without touching tribe selection.
            return TryGetLawById(lawId, out PCLaw law) && 
                   law.IsPerTribe &&
                   law.TrySetLawForSelectedTribes(chosenTribes, out bool forceRemovedAnyTribes);
        }

        public void RefreshLaw()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(LawAssetSet.Data.WorksheetName));
        }
        public void RefreshLawTreeLayout()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(LawTreeLayoutAssetSet.Data.WorksheetName));
        }
        /// <summary>
        /// Each entry pairs a worksheet name with an additive flag. Each set refreshes only if
        /// ShouldRefreshAssetSet accepts its worksheet name, and that call also supplies the
        /// additive flag for the reload.
        /// </summary>
        public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (LawAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, LawAssetSet.Data.WorksheetName, out bool isAdditive))
            {
                if(LawAssetSet.RefreshDataSetWithAssets(isAdditive:isAdditive))
                {
                    Debug.Log("Refresh successful!!!");
                }
            }
            if (LawTreeLayoutAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, LawTreeLayoutAssetSet.Data.WorksheetName, out bool isAdditiveLayout))
            {
                if (LawTreeLayoutAssetSet.RefreshDataSetWithAssets(isAdditive:isAdditiveLayout))
                {
                    Debug.Log("Refresh successful!!!");
                }
            }
        }

        public PCLawAssetSet GetLawAssetSet() => LawAssetSet;
        public PCLawTreeLayoutAssetSet GetLawTreeLayoutAssetSet() => LawTreeLayoutAssetSet;

        private void TryUnlockAchievement_LawOfCommunity(string lawId)
        {
            // The law's ID is compared with the community law asset's ID, and any other law
            // returns without unlocking anything.
            if(lawId != LawAssetSet.LawOfCommunity.Data.ID)
            {
                return;
            }
            AchievementsManager.UnlockAchievement("ach_the_rule_of_law");
        }
    }
}
