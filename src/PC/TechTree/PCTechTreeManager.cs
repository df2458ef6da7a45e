/*
 * Builds and owns the runtime tech tree. Initialize creates one perk object per perk asset,
 * registers it by ID in the shared runtime state and subscribes to its unlock event.
 * LateInitialize then lets each perk try its free start unlock, records the buildings that unlock
 * perks grant, and unlocks a scenario's starting nodes. Initialize must run before LateInitialize
 * and before any lookup, because every query reads the PerksById map that Initialize fills. When a
 * perk unlocks, the manager advances the state's level, may grant an achievement and then
 * rebroadcasts the event. Editor buttons re-import the perk, category and layout asset sets from
 * their worksheets.
 */
using Nanomesh;
using PC.Buildings;
using PC.ContentLock;
using PC.Logistics;
using PC.Scenarios;
using PC.TechTreeLayout;
using PC.Traits;
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.TechTree
{
    [CreateAssetMenu(fileName = "PCTechTreeManager", menuName = "PC/TechTree/TechTreeManager")]
    public class PCTechTreeManager : PCManagerWithState<PCTechTreeState>, IModableManager
    {
        /// <summary>
        /// Parent ID that perks swap for MushroomPickersHutReplacement_NodeID when no perk with
        /// this ID is registered, so prerequisites that name it still resolve to a real node.
        /// </summary>
        public const string MushroomPickersHut_NodeID = "MushroomPickersHut_Node";
        public const string MushroomPickersHutReplacement_NodeID  = "Forager_L1_Node";

		#region Dependencies

		[Inject] private PCResourceManager ResourceManager;
		[Inject] private PCDefaults Defaults;
        [Inject] public PC.PCInput.IInputManager InputManager;
        [Inject] private PCScenarioManager ScenarioManager;
        [Inject] private PCContentLockManager ContentLockManager;

        #endregion Dependencies

        #region Assets
        [SerializeField] private PCTechTreeCategoriesAssetSet CategoryAssetSet;
        /// <summary>
        /// Source of perk assets; Initialize turns each asset in it into one runtime perk.
        /// </summary>
        [SerializeField] private PCTechTreePerksAssetSet PerkAssetSet;
        public PCTechTreeCategoriesAssetSet TechTreeCategoriesSet => CategoryAssetSet;

        #endregion Assets

        #region Perks

        [SerializeField] private PCTechTreePerkAsset _RadioTowerPerk;
        public PCTechTreePerkAsset RadioTowerPerk => _RadioTowerPerk;

        #endregion Perks

        #region Techtree Node Placemant Layout

        [SerializeField] private PCTechTreeLayoutAssetSet TechTreeLayoutAssetSet;
        public PCTechTreeLayoutAsset TechTreeLayoutAsset;
        [SerializeField] private PCTechTreeLayoutSetupAssetSet TechTreeLayoutSetupAssetSet;
        [SerializeField] private PCTechTreeLayoutCategory1AssetSet TechTreeLayoutCategory1AssetSet;
        [SerializeField] private PCTechTreeLayoutCategory2AssetSet TechTreeLayoutCategory2AssetSet;
        [SerializeField] private PCTechTreeLayoutCategory3AssetSet TechTreeLayoutCategory3AssetSet;
        [SerializeField] private PCTechTreeLayoutCategory4AssetSet TechTreeLayoutCategory4AssetSet;
        public PCTechTreeLayoutSetupAsset TechTreeLayoutSetupAsset;
        public PCTechTreeLayoutCategory1Asset TechTreeLayoutCategory1Asset;
        public PCTechTreeLayoutCategory2Asset TechTreeLayoutCategory2Asset;
        public PCTechTreeLayoutCategory3Asset TechTreeLayoutCategory3Asset;
        public PCTechTreeLayoutCategory4Asset TechTreeLayoutCategory4Asset;

        #endregion Techtree Node Placemant Layout

        #region IModableManager

        /// <summary>
        /// Gives the IModableManager caller a new list on each call, holding every serialized asset
        /// set, including the general layout set that RefreshAssetSet never touches.
        /// </summary>
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>()
            {
                CategoryAssetSet,
                PerkAssetSet,
                TechTreeLayoutAssetSet,
                TechTreeLayoutSetupAssetSet,
                TechTreeLayoutCategory1AssetSet,
                TechTreeLayoutCategory2AssetSet,
                TechTreeLayoutCategory3AssetSet,
                TechTreeLayoutCategory4AssetSet
            };
        }

        #endregion IModableManager

        #region Getters

        public PCTechTreePerksAssetSet PerkSet => PerkAssetSet;

		#endregion Getters

		#region Methods

		/// <summary>
		/// Must run before LateInitialize, GetPerkById and the other lookups, since they all read
		/// RuntimeState.PerksById.
		/// </summary>
		public void Initialize() {
			foreach (var perkAssets in PerkAssetSet.GetAssets()) {
                AddAndInitializePerk(perkAssets);
			}

			// Runs only after every perk is registered, so the state's own setup can already see
			// all perks.
			GetState().Initialize();
		}

		public void OnLoadPerksByIdRefresh() {
		}

		/// <summary>
		/// Order per asset: the factory picks the class, the perk reads its asset, the manager
		/// hooks its handler, and only then is the perk stored under its ID. Because of this order,
		/// every stored perk reports its unlocks to OnPerkUnlocked.
		/// </summary>
		private PCTechTreePerk AddAndInitializePerk(PCTechTreePerkAsset perkAsset) {
			var perk = CreatePerk(perkAsset.Data.FunctionalType);
			perk.Initialize(perkAsset);
            perk.OnPerkUnlocked += OnPerkUnlocked;

            RuntimeState.PerksById.Add(perk.GetId(), perk);

			return perk;
		}

		/// <summary>
		/// Two passes over all registered perks. The first lets each perk try its own free unlock
		/// and collects unlockable buildings. The second unlocks the scenario's starting nodes, so
		/// any node can serve as a parent by the time the second pass runs.
		/// </summary>
		public void LateInitialize()
		{
			foreach (var perk in RuntimeState.PerksById.Values)
			{
				perk.LateInitialize();

				if (perk is PCTechTreePerkUnlock unlock)
				{
					// Only the first building of an unlock perk is recorded. Perks that grant no
					// building add nothing, and the set holds each building once.
					var building = unlock.GetFirstFromPosiblyManyBuildingToUnlock();
					if (building)
					{
						RuntimeState.BuildingsToUnlockList.Add(building);
					}
				}
			}


			// Set when at least one starting node is unlocked that is not on the defaults' ignore
			// list; the content lock is then removed once, after the loop.
			bool techTreeContentLockRemoveFlag = false;
			foreach (var techTreePerk in RuntimeState.PerksById.Values)
			{
                /// Starting nodes on new quest
                bool isOnStartingTechLists = ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.StartingTechNodes.Intersect(techTreePerk.Tag).Count() > 0: false;

                /// Starting nodes on scenario
                bool isOnStartingTechList = ScenarioManager.ScenarioToRun != null ? ScenarioManager.ScenarioToRun.StartingTechNodes.Contains(techTreePerk.GetId()) : false;

				// A perk counts as a starting node when any of its tags is in StartingTechNodes or
				// its own ID is there; for example, tags {A, B} against the list {B} match.
				if (isOnStartingTechLists || isOnStartingTechList)
				{
					// isPurchase false skips the purchasable check, skipPayment true charges
					// nothing, and sinceInitializaision true bypasses prerequisites. Unlock still
					// does nothing for a perk that is already unlocked.
					techTreePerk.TryUnlock(false, true, true);

					// Ignore new content lock techtree if scenario saying so, && node has been unlocked
                    if (!Defaults.Data.TechTreeNodesToIgnoreUiUnlockOnScenarioSetup.Contains(techTreePerk.Asset.Data.ID))
                    {
						techTreeContentLockRemoveFlag = true;
					}
				}
			}

            /// Remove tech tree lock
            if (techTreeContentLockRemoveFlag)
            {
                ContentLockManager.RemoveContentLock(PCContentLockManagerState.EContentLockType.TechTree);
            }
		}

		/// <summary>
		/// Perks factory method
		/// </summary>
		private PCTechTreePerk CreatePerk(PCDataTechTreePerksTuple.EFunctionalType perkFunctionalType)
        {
            // Only UnlockNoIncrease yields the subclass that carries buildings, roads or modes to
            // unlock; every other type gets the base perk.
            if (perkFunctionalType == PCDataTechTreePerksTuple.EFunctionalType.UnlockNoIncrease)
            {
                return GenericFactory.Create<PCTechTreePerkUnlock>(RuntimeState, "Perks");
            }
            return GenericFactory.Create<PCTechTreePerk>(RuntimeState, "Perks");
		}

		public PCResource GetTechTreeCurrencyResource()
		{
			// Unlike TryGetTechTreeCurrencyResource, this makes no existence check before reading
			// the currency resource.
			return ResourceManager.GetResource(Defaults.TechTreeCurrencyID);
		}

		public PCResource TryGetTechTreeCurrencyResource()
		{
			// Returns null when the resource manager has no resource under the currency ID.
			if (!ResourceManager.TryGetResource(Defaults.TechTreeCurrencyID, out var resourceState))
			{
				return null;
			}
			return resourceState;
		}

		/// <summary>
		/// Returns null for an unknown ID.
		/// </summary>
		public PCTechTreePerk GetPerkById(string perkID)
		{
			if (!RuntimeState.PerksById.ContainsKey(perkID))
			{
				return null;
			}
			return RuntimeState.PerksById[perkID];
		}

        /// <summary>
        /// An unknown ID counts as not unlocked.
        /// </summary>
        public bool IsPerkUnlocked(string perkID)
        {
            if (!RuntimeState.PerksById.ContainsKey(perkID))
            {
                return false;
            }
            return !RuntimeState.PerksById[perkID].IsLocked();
        }

        /// <summary>
        /// Stops at the first locked or unknown ID, and an empty sequence returns true. Example:
        /// [A, B] with B unknown returns false after two checks.
        /// </summary>
        public bool ArePerksFromListUnlocked(IEnumerable<string> perkIds)
        {
            foreach (var perkId in perkIds)
            {
                if (!IsPerkUnlocked(perkId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the state's own set rather than a copy, so any change a caller makes also
        /// changes the state.
        /// </summary>
        public HashSet<PCBuilding> GetBuildingsToUnlockList()
        {
            return RuntimeState.BuildingsToUnlockList;
        }

        /// <summary>
        /// The state may raise the advancement level first, then the achievement check runs for
        /// perks marked as part of the tech tree, and only then do listeners get the event.
        /// </summary>
        private void OnPerkUnlocked(PCTechTreePerk techTreePerk)
        {
            RuntimeState.TryIncreaseCurrentAdvancementLevel(techTreePerk);
            if(techTreePerk.IsPartOfTechTree)
                RuntimeState.TryUnlockAchievement_LiveAndProsper();
            RuntimeState.InvokeEventPerkUnlocked(techTreePerk);
        }

		#endregion Methods

		#region Refresh Methods

		/// <summary>
		/// Odin Inspector shows this as a button in the editor.
		/// </summary>
		[Button(nameof(RefreshPerks))]
		public void RefreshPerks()
		{
			// RefreshAssetSet refreshes each set whose worksheet name ShouldRefreshAssetSet finds
			// in the list built here.
			RefreshAssetSet(GetDefaultRefreshTuple(PerkAssetSet.Data.WorksheetName));
			
		}

		[Button(nameof(RefreshTechTreeCategories))]
		public void RefreshTechTreeCategories()
		{
			RefreshAssetSet(GetDefaultRefreshTuple(CategoryAssetSet.Data.WorksheetName));
		}

		[Button(nameof(RefreshTechTreeLayout))]
		public void RefreshTechTreeLayout()
        {
            // One call covers all five layout worksheets, setup and categories 1 to 4.
            RefreshAssetSet(GetDefaultRefreshTuple(TechTreeLayoutSetupAssetSet.Data.WorksheetName,
                                                   TechTreeLayoutCategory1AssetSet.Data.WorksheetName,
                                                   TechTreeLayoutCategory2AssetSet.Data.WorksheetName,
                                                   TechTreeLayoutCategory3AssetSet.Data.WorksheetName,
                                                   TechTreeLayoutCategory4AssetSet.Data.WorksheetName));
        }

		/// <summary>
		/// Walks seven asset sets in a fixed order and skips any that are not assigned. For each of
		/// the rest, ShouldRefreshAssetSet decides from the list whether to refresh it and whether
		/// to do so additively. A failed refresh is silent; only success is logged.
		/// </summary>
		public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
			if(PerkAssetSet)
            {
            if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, PerkAssetSet.Data.WorksheetName, out var isAdditive))
            {
                if (PerkAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                    Debug.Log("PCTechTreeManager.RefreshPerks: Refresh successful!!!");
            }
            }

            if (CategoryAssetSet)
            {
            if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, CategoryAssetSet.Data.WorksheetName, out var isAdditive))
            {
				if (CategoryAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
					Debug.Log("PCTechTreeManager.RefreshTechTreeCategories: Refresh successful!!!");
            }
            }

			if (TechTreeLayoutSetupAssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, TechTreeLayoutSetupAssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (TechTreeLayoutSetupAssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                        Debug.Log("PCTechTreeManager.RefreshTechTreeLayout: TechTreeLayoutSetupAssetSet Refresh successful!!!");
                }
            }

            if (TechTreeLayoutCategory1AssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, TechTreeLayoutCategory1AssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (TechTreeLayoutCategory1AssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                        Debug.Log("PCTechTreeManager.RefreshTechTreeLayout: TechTreeLayoutCategory1AssetSet Refresh successful!!!");
                }
            }

            if (TechTreeLayoutCategory2AssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, TechTreeLayoutCategory2AssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (TechTreeLayoutCategory2AssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                        Debug.Log("PCTechTreeManager.RefreshTechTreeLayout: TechTreeLayoutCategory2AssetSet Refresh successful!!!");
                }
            }

            if (TechTreeLayoutCategory3AssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, TechTreeLayoutCategory3AssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (TechTreeLayoutCategory3AssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                        Debug.Log("PCTechTreeManager.RefreshTechTreeLayout: TechTreeLayoutCategory3AssetSet Refresh successful!!!");
                }
            }

            if (TechTreeLayoutCategory4AssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, TechTreeLayoutCategory4AssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (TechTreeLayoutCategory4AssetSet.RefreshDataSetWithAssets(isAdditive: isAdditive))
                        Debug.Log("PCTechTreeManager.RefreshTechTreeLayout: TechTreeLayoutCategory4AssetSet Refresh successful!!!");
                }
            }
        }

		#endregion Refresh Methods

		#region GetOrCreateAsset

		/// <summary>
		/// Returns the serialized reference directly; no asset is created here.
		/// </summary>
		public PCTechTreeLayoutAssetSet GetTechTreeLayoutAssetSet()
		{
			return TechTreeLayoutAssetSet;
		}

		public PCTechTreeLayoutSetupAssetSet GetTechTreeLayoutSetupAssetSet()
		{
			return TechTreeLayoutSetupAssetSet;
		}

		public PCTechTreeLayoutCategory1AssetSet GetTechTreeLayoutCategory1AssetSet()
		{
			return TechTreeLayoutCategory1AssetSet;
		}

		public PCTechTreeLayoutCategory2AssetSet GetTechTreeLayoutCategory2AssetSet()
		{
			return TechTreeLayoutCategory2AssetSet;
		}

		public PCTechTreeLayoutCategory3AssetSet GetTechTreeLayoutCategory3AssetSet()
		{
			return TechTreeLayoutCategory3AssetSet;
		}

		public PCTechTreeLayoutCategory4AssetSet GetTechTreeLayoutCategory4AssetSet()
		{
			return TechTreeLayoutCategory4AssetSet;
		}

		#endregion GetOrCreateAsset
	}
}
