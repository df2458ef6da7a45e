/*
 * Serialized store of every actor instance, with lookups by asset id and queries that pick actors
 * by tribe. Initialize builds one instance per actor asset, DuplicateActor appends extra
 * instances, and the list is the single source from which the id dictionary is rebuilt lazily
 * after load. The tribe queries all funnel into CheckActorAffiliationWithTribes, which takes
 * either tribe ids or PCCitizenTribe objects and can exclude tribe leaders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC.Actors
{
	public class PCActorsManagerState : VMSerializableScriptableObject
	{
		[SerializeField] private List<PCActorInstance> AllActorsInstances = new List<PCActorInstance>();
		
		/// <summary>
		/// Not serialized, so it is null after loading and rebuilt from AllActorsInstances on the
		/// first read of IDToActorsInstances.
		/// </summary>
		[NonSerialized] private Dictionary<string, PCActorInstance> _IDToActorsInstancesHelper; // Id Guid to instance
		/// <summary>
		/// Serialized so duplicate suffixes keep counting across saves; the first duplicate gets
		/// "_1", the second "_2".
		/// </summary>
		[SerializeField] private int NumberOfGeneratedDuplicates;
		
		public IReadOnlyDictionary<string, PCActorInstance> IDToActorsInstances
		{
			get
			{
				if(_IDToActorsInstancesHelper is null)
				{
					_IDToActorsInstancesHelper = new Dictionary<string, PCActorInstance>();
					foreach (PCActorInstance element in AllActorsInstances)
					{
						// A repeated asset id keeps the first instance instead of throwing.
						_IDToActorsInstancesHelper.TryAdd(element.GetAssetId(), element);
					}
				}
				return _IDToActorsInstancesHelper;
			}
		}
		
		/// <summary>
		/// Adds one instance per asset in the set without clearing earlier entries, and resets the
		/// duplicate counter to zero.
		/// </summary>
		public void Initialize(PCActorsAssetSet actorsSet)
		{
			var allAssets = actorsSet.GetAssets();

			foreach (var VARIABLE in allAssets)
			{
				var actor = GenericFactory.Create<PCActor>(this, nameof(PCActor));
				actor.Initialize(VARIABLE);
				// ToList copies the asset's keys, so shuffling gives this actor its own order
				// without reordering the asset data.
				var nameKeys = actor.Asset.Data.NameKeys.ToList();
				nameKeys.Shuffle();
				actor.NameKeys = nameKeys;
				var instance = GenericFactory.Create<PCActorInstance>(this);
				instance.Initialize(actor, "");

				AllActorsInstances.Add(instance);
			}
			NumberOfGeneratedDuplicates = 0;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			AllActorsInstances?.Clear();
			AllActorsInstances = null;
			_IDToActorsInstancesHelper?.Clear();
			_IDToActorsInstancesHelper = null;
		}

		public bool TryGetActorInstanceWithId(string Id, out PCActorInstance actorWithId)
		{
			// After OnDestroy the list is null, so this returns false instead of building the
			// dictionary.
			if(AllActorsInstances == null)
			{
				actorWithId = null;
				return false;
			}
			
			if(IDToActorsInstances.TryGetValue(Id, out actorWithId))
				return true;
			
			return false;
		}
		
		/// <summary>
		/// Returns the stored list itself, so later duplicates show up in it; GetCopyOfActorsList
		/// returns a snapshot a caller can change without touching this state.
		/// </summary>
		public IReadOnlyList<PCActorInstance> GetAllActorsList()
		{
			return AllActorsInstances;
		}
		
		public List<PCActorInstance> GetCopyOfActorsList()
		{
			return new List<PCActorInstance>(AllActorsInstances);
		}

		public List<PCActorInstance> GetAllNonLeadersActorsFromTribes(HashSet<string> tribeIds)
		{
			return GetAllActorsFromGenericTribes(tribeIds, AllActorsInstances, false);
		}

		public PCActorInstance GetRandomNonLeaderActorFromTribes(HashSet<string> tribeIds)
		{
			return GetRandomActorFromGenericTribes(tribeIds, false);
		}
		public PCActorInstance GetRandomNonLeaderActorFromTribes(HashSet<PCCitizenTribe> tribes)
		{
			return GetRandomActorFromGenericTribes(tribes, false);
		}
		
		public List<PCActorInstance> GetAllActorsFromTribes(HashSet<string> tribeIds)
		{
			return GetAllActorsFromGenericTribes(tribeIds, AllActorsInstances);
		}
		
		public List<PCActorInstance> GetAllActorsFromTribes(HashSet<PCCitizenTribe> tribes)
		{
			return GetAllActorsFromGenericTribes(tribes, AllActorsInstances);
		}

		public PCActorInstance GetRandomActorFromTribes(HashSet<string> tribeIds)
		{
			return GetRandomActorFromGenericTribes(tribeIds, true);
		}

		public PCActorInstance GetRandomActorFromTribes(HashSet<PCCitizenTribe> tribes)
		{
			return GetRandomActorFromGenericTribes(tribes, true);
		}

		public PCActorInstance DuplicateActor(PCActorInstance oldActorInstance)
		{
			PCActorInstance newActorInstance = GenericFactory.Create<PCActorInstance>(this);

			NumberOfGeneratedDuplicates++;
			newActorInstance.Initialize(oldActorInstance.Actor, "_" + NumberOfGeneratedDuplicates);
			
			AllActorsInstances.Add(newActorInstance);
			// Just to be safe if it was generated before registration
			if(_IDToActorsInstancesHelper is not null && !_IDToActorsInstancesHelper.ContainsKey(newActorInstance.GetAssetId()))
				_IDToActorsInstancesHelper.Add(newActorInstance.GetAssetId(), newActorInstance);

			return newActorInstance;
		}

		public void RemoveNameKeyFromAllActors(string key)
		{
			foreach (PCActorInstance instance in AllActorsInstances)
			{
				// An actor with a single name key keeps it, so this never leaves an actor without
				// a name: keys [A, B] lose A, while keys [A] stay as they are.
				if(instance.Actor.NameKeys.Count() > 1)
					instance.Actor.NameKeys.Remove(key);
			}
		}
		
		/// <summary>
		/// Tries one uniform random pick first and, if it fails the tribe test, scans a shuffled
		/// copy for the first match; null when the list is empty or nothing matches. Each match
		/// ends up equally likely: with 10 actors and 2 matches, a given match is returned with
		/// 1/10 + 8/10 × 1/2 = 1/2.
		/// </summary>
		private PCActorInstance GetRandomActorFromGenericTribes<T>(HashSet<T> tribes, bool allowTribeLeaders)
		{
			int actorsCount = AllActorsInstances.Count;
			if(actorsCount <= 0)
				return null;

			int randomIndex = UnityEngine.Random.Range(0, actorsCount);
			PCActorInstance instance = AllActorsInstances[randomIndex];
			
			if(CheckActorAffiliationWithTribes(instance, tribes, allowTribeLeaders))
				return instance;

			// A copy is shuffled so the stored order stays unchanged.
			List<PCActorInstance> allActorsCopy = AllActorsInstances.ToList();
			allActorsCopy.Shuffle();
			return GetFirstActorFromTribesFromList(tribes, allActorsCopy, allowTribeLeaders);
		}

		private PCActorInstance GetFirstActorFromTribesFromList<T>(HashSet<T> tribeIds, List<PCActorInstance> actorsList, bool allowTribeLeaders)
		{
			int actorsCount = actorsList.Count;
			for(int i = 0; i < actorsCount; i++)
			{
				PCActorInstance actor = actorsList[i];
				if(CheckActorAffiliationWithTribes(actor, tribeIds, allowTribeLeaders))
					return actor;
			}
			
			return null;
		}
		
		private List<PCActorInstance> GetAllActorsFromGenericTribes<T>(HashSet<T> tribeIds, List<PCActorInstance> actorsList, bool allowTribeLeaders = true)
		{
			List<PCActorInstance> actorsFromTribes = new List<PCActorInstance>();
			
			int actorsCount = actorsList.Count;
			for(int i = 0; i < actorsCount; i++)
			{
				PCActorInstance actor = actorsList[i];
				if(CheckActorAffiliationWithTribes(actor, tribeIds, allowTribeLeaders))
					actorsFromTribes.Add(actor);
			}
			return actorsFromTribes;
		}

		private bool CheckActorAffiliationWithTribes<T>(PCActorInstance actor, HashSet<T> tribeIds, bool allowTribeLeaders) =>
			!CheckShouldIgnoreLeader(actor, allowTribeLeaders) && IsActorAffiliatedWithAnyTribe(actor, tribeIds);

		private bool CheckShouldIgnoreLeader(PCActorInstance actor, bool allowTribeLeaders)
		{
			if (allowTribeLeaders)
				return false;
			
			// An actor without a leader, or whose leader is not a tribe leader, is kept.
			PCCitizenLeader leader = actor.Leader;
			return leader && leader.IsTribeLeader;
		}

		private bool IsActorAffiliatedWithAnyTribe<T>(PCActorInstance actor, HashSet<T> tribeIds)
		{
			// Dispatches on the type argument; any T other than PCCitizenTribe or string matches
			// nothing.
			Type type = typeof(T);
			if(type == typeof(PCCitizenTribe))
				return actor.AffiliatedTribes.Overlaps(tribeIds as HashSet<PCCitizenTribe>);
			
			if (type == typeof(string))
			{
				var tribesIds = actor.Actor.Asset.Data.AvailableTribeAffiliations;

				int tribesCount = tribesIds.Length;
				// An asset with no listed affiliations matches every id set; affiliations [A, B]
				// match a query containing B.
				if(tribesCount == 0)
					return true;
					
				for(int i = 0; i < tribesCount; i++)
				{
					if((tribeIds as HashSet<string>).Contains(tribesIds[i]))
						return true;
				}
			}

			return false;
		}
	}
}
