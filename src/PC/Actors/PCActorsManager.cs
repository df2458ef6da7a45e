/*
 * Owns the actors asset set and routes actor queries to its runtime state, which Initialize sets
 * up from that set. Affiliated actors of active tribes are read from the citizen manager instead
 * and returned as a fresh list. Refreshing re-reads the asset set from its worksheet when the base
 * class accepts the given file list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Actors
{
    [CreateAssetMenu(fileName = "PCActorsManager", menuName = "PC/Actors/PCActorsManager")]
    public class PCActorsManager : PCManagerWithState<PCActorsManagerState>, IModableManager
    {
        [Inject]
        private PCCitizenManager CitizenManager;
        
        [SerializeField]
        private PCActorsAssetSet ActorsAssetSet;
        public PCActorsAssetSet ActorsSet => ActorsAssetSet;

        public void Initialize()
        {
            RuntimeState.Initialize(ActorsAssetSet);
        }

        public bool TryGetActorInstanceWithId(string Id, out PCActorInstance actorWithId)
        {
            return RuntimeState.TryGetActorInstanceWithId(Id, out actorWithId);
        }

        public List<PCActorInstance> GetCopyOfActorsList()
        {
            return RuntimeState.GetCopyOfActorsList();
        }
        
        public List<PCActorInstance> GetCachedAffiliatedActorsWithActiveTribesCopy()
        {
            // ToList copies, so callers may change the result without touching the citizen
            // manager's cache.
            return CitizenManager.GetCachedAffiliatedActorsWithActiveTribes().ToList();
        }

        public List<PCActorInstance> GetAllActorsFromTribes(HashSet<string> tribeIds)
        {
            return RuntimeState.GetAllActorsFromTribes(tribeIds);
        }

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { ActorsAssetSet};
        }
        
        public void RefreshActors()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(ActorsAssetSet.Data.WorksheetName));
        }

        /// <summary>
        /// The refresh runs only when the asset set is assigned and ShouldRefreshAssetSet accepts
        /// its worksheet name. The additive flag from that check is passed through, and the log
        /// line appears only when the refresh succeeds.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (ActorsAssetSet && 
                ShouldRefreshAssetSet(fileNamesWithIsAdditive, ActorsAssetSet.Data.WorksheetName, out var additive) &&
                ActorsAssetSet.RefreshDataSetWithAssets(null, null, additive))
            {
                Debug.Log("Refresh successful!!!");
            }
        }
    }
}
