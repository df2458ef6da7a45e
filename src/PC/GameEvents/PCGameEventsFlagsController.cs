/*
 * Holds sets of string flags for the city as a whole and for each tribe, citizen, leader and
 * actor, keyed by the object itself. Every add or remove that actually changes a set raises
 * EventFlagChanged with the target object, or null for the city. City changes also push the full
 * city flag list through the injected core event. LateInitialize seeds the sets from the
 * scenario's city flags, each actor's own flags and a starting-tribe flag on every active tribe.
 * After deserialization the controller subscribes to game start, and that handler republishes the
 * city flags once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
	/// <summary>
	/// It manages current flags on the city, tribes, citizens, leaders and actors.
	/// </summary>
	[Serializable]
	public class PCGameEventsFlagsController : VMSerializableScriptableObject
	{
		[SerializeField] private HashSet<string> CityFlags = new HashSet<string>();

		/// <summary>
		/// The per-target dictionaries get their inner sets lazily on the first add. Removing a
		/// flag leaves the set in place, even when it becomes empty.
		/// </summary>
		[SerializeField] private Dictionary<Citizens.PCCitizenTribe, HashSet<string>> TribesFlags = new Dictionary<Citizens.PCCitizenTribe, HashSet<string>>();

		[SerializeField] private Dictionary<Citizens.PCCitizen, HashSet<string>> CitizensFlags = new Dictionary<Citizens.PCCitizen, HashSet<string>>();
	
		[SerializeField] private Dictionary<Citizens.PCCitizenLeader, HashSet<string>> LeadersFlags = new Dictionary<Citizens.PCCitizenLeader, HashSet<string>>();
	
		[SerializeField] private Dictionary<Actors.PCActorInstance, HashSet<string>> ActorsFlags = new Dictionary<Actors.PCActorInstance, HashSet<string>>();


		#region EVENTS
		/// <summary>
		/// The same signature is used for both adds and removes, so a listener must call the
		/// matching Has method to learn which one happened.
		/// </summary>
		[field: SerializeField]
		public event Action<object, string> EventFlagChanged;
		#endregion

		#region ZENJECT
		[Inject] private Scenarios.PCScenarioManager ScenarioManager;
		[Inject] private Actors.PCActorsManager ActorsManager;
		[Inject] private Citizens.PCCitizenManager CitizenManager;
		[Inject] private IGameManager GameManager;
		[Inject(Id = "CoreEventCityFlagsChanged")] private PCCoreEventStringListParameter CoreEventCityFlagsChanged;
		#endregion

		#region PROPERTIES
		public IReadOnlyCollection<string> GetCityFlags => CityFlags;
		/// <summary>
		/// Not serialized, so after loading it is false until OnGameStarting recomputes it from the
		/// city flags.
		/// </summary>
		[field: NonSerialized] public bool HasFloodlandFinished { get; private set; }
		#endregion

		private const string IsStartingTribeFlag = "IsStartingTribe";
		private const string flagExpeditionReturn = "ExpeditionReturn";
		private const string flagPharmacyDwellersAccepted = "PharmacyDwellersAccepted";
		private const string flagFloodlandFinished = "FloodlandFinished";


		#region LIFETIME
		#region SETUP
		public void LateInitialize()
		{
			// The scenario is optional; without one no city flags are seeded, but actor and tribe
			// flags still are.
			Scenarios.PCScenario scenario = ScenarioManager.ScenarioToRun;
			if (scenario != null)
			{
				foreach (string cityFlag in scenario.CityFlags)
				{
					AddCityFlag(cityFlag);
				}
			}
			// Seeding goes through the Add methods, so each new flag also raises the change
			// notifications.
			foreach (Actors.PCActorInstance actorInstance in ActorsManager.GetCopyOfActorsList())
			{
				foreach (string flag in actorInstance.Actor.Flags)
				{
					AddActorFlag(actorInstance, flag);
				}
			}
			foreach (Citizens.PCCitizenTribe tribe in CitizenManager.GetActiveTribes())
			{
				AddTribeFlag(tribe, IsStartingTribeFlag);
			}
		} 
		#endregion

		/// <summary>
		/// Unsubscribes first so the game manager keeps no reference to this object. After the
		/// collections are nulled below, the flag methods must not be called again.
		/// </summary>
		public override void OnDestroy()
		{
			if (GameManager != null)
			{
				GameManager.EventGameStarting -= OnGameStarting;
			}

			base.OnDestroy();

			EventFlagChanged = null;

			CityFlags?.Clear();
			CityFlags = null;

			TribesFlags?.Clear();
			TribesFlags = null;

			CitizensFlags?.Clear();
			CitizensFlags = null;

			LeadersFlags?.Clear();
			LeadersFlags = null;

			ActorsFlags?.Clear();
			ActorsFlags = null;

			CoreEventCityFlagsChanged = null;
		}

		protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
		{
			base.HandleDeserialization(context);

			// The game-start subscription is made here rather than in LateInitialize, so it also
			// exists for a controller restored from saved data.
			lock (GameManager)
			{
				GameManager.EventGameStarting += OnGameStarting;
			}
		} 
		#endregion

		#region EVENT HANDLING
		private void OnGameStarting()
		{
			// Unsubscribes itself first, so it runs only once for each subscription.
			GameManager.EventGameStarting -= OnGameStarting;
			// An empty city flag set sends nothing at game start. Later changes, including
			// removing the last flag, always send the list.
			if (GetCityFlags.Any())
			{
				CoreEventCityFlagsChanged.Invoke(CityFlags.ToList());
			}

			HasFloodlandFinished = HasCityFlag(flagFloodlandFinished);
		}
		#endregion

		private void OnFlagChanged(object target, string flag)
		{
			EventFlagChanged?.Invoke(target, flag);

			//Handle verification of unique city flags requirements in other events.
			if (target is null)
			{
				CoreEventCityFlagsChanged.Invoke(CityFlags.ToList());
			}
		}

		public void AddExpeditionReturnFlagIfAllowed()
		{
			// Expedition return is only granted after the pharmacy dwellers flag is already
			// present on the city.
			if (!HasCityFlag(flagPharmacyDwellersAccepted))
			{
				return;
			}
      
			AddCityFlag(flagExpeditionReturn);
		}

		#region CITY FLAGS
		public void AddCityFlag(string flag)
		{
			// An existing flag returns early, so duplicate adds raise no notifications.
			if (HasCityFlag(flag))
			{
				return;
			}

			if (CityFlags.Add(flag))
			{
				OnFlagChanged(null, flag);
			}

			// Once set, this stays true when the flag is later removed; only OnGameStarting resets
			// it from the actual flags.
			if (!HasFloodlandFinished && flag == flagFloodlandFinished)
			{
				HasFloodlandFinished = true;
			}
		}

		public void RemoveCityFlag(string flag)
		{
			// Removing a flag that is absent does nothing and raises no notification.
			if (!HasCityFlag(flag))
			{
				return;
			}

			if (CityFlags.Remove(flag))
			{
				OnFlagChanged(null, flag);
			}
		}

		public bool HasCityFlag(string flag)
		{
			return CityFlags.Contains(flag);
		} 
		#endregion

		#region TRIBE FLAGS
		public void AddTribeFlag(Citizens.PCCitizenTribe tribe, string flag)
		{
			// Checking first means the dictionary is only touched for a flag that is really new.
			if (HasTribeFlag(tribe, flag))
			{
				return;
			}

			if (!TribesFlags.TryGetValue(tribe, out HashSet<string> tribeFlags))
			{
				tribeFlags = new HashSet<string>();

				TribesFlags.Add(tribe, tribeFlags);
			}

			if (tribeFlags.Add(flag))
			{
				OnFlagChanged(tribe, flag);
			}
		}

		public void RemoveTribeFlag(Citizens.PCCitizenTribe tribe, string flag)
		{
			if (!HasTribeFlag(tribe, flag))
			{
				return;
			}

			// Indexing is safe here because HasTribeFlag has just confirmed the tribe has a set.
			if (TribesFlags[tribe].Remove(flag))
			{
				OnFlagChanged(tribe, flag);
			}
		}

		public bool HasTribeFlag(Citizens.PCCitizenTribe tribe, string flag)
		{
			// A tribe with no entry counts as having no flags.
			return TribesFlags.TryGetValue(tribe, out HashSet<string> tribeFlags) && tribeFlags.Contains(flag);
		} 
		#endregion

		#region CITIZEN FLAGS
		public void AddCitizenFlag(Citizens.PCCitizen citizen, string flag)
		{
			if (HasCitizenFlag(citizen, flag))
			{
				return;
			}

			if (!CitizensFlags.TryGetValue(citizen, out HashSet<string> citizenFlags))
			{
				citizenFlags = new HashSet<string>();

				CitizensFlags.Add(citizen, citizenFlags);
			}

			if (citizenFlags.Add(flag))
			{
				OnFlagChanged(citizen, flag);
			}
		}

		public void RemoveCitizenFlag(Citizens.PCCitizen citizen, string flag)
		{
			if (!HasCitizenFlag(citizen, flag))
			{
				return;
			}

			if (CitizensFlags[citizen].Remove(flag))
			{
				OnFlagChanged(citizen, flag);
			}
		}

		public bool HasCitizenFlag(Citizens.PCCitizen citizen, string flag)
		{
			return CitizensFlags.TryGetValue(citizen, out HashSet<string> citizenFlags) && citizenFlags.Contains(flag);
		} 
		#endregion

		#region LEADER FLAGS
		public void AddLeaderFlag(Citizens.PCCitizenLeader leader, string flag)
		{
			if (HasLeaderFlag(leader, flag))
			{
				return;
			}

			if (!LeadersFlags.TryGetValue(leader, out HashSet<string> leaderFlags))
			{
				leaderFlags = new HashSet<string>();

				LeadersFlags.Add(leader, leaderFlags);
			}

			if (leaderFlags.Add(flag))
			{
				OnFlagChanged(leader, flag);
			}
		}

		public void RemoveLeaderFlag(Citizens.PCCitizenLeader leader, string flag)
		{
			if (!HasLeaderFlag(leader, flag))
			{
				return;
			}

			if (LeadersFlags[leader].Remove(flag))
			{
				OnFlagChanged(leader, flag);
			}
		}

		public bool HasLeaderFlag(Citizens.PCCitizenLeader leader, string flag)
		{
			return LeadersFlags.TryGetValue(leader, out HashSet<string> leaderFlags) && leaderFlags.Contains(flag);
		} 
		#endregion

		#region ACTORS FLAGS
		public void AddActorFlag(Actors.PCActorInstance actor, string flag)
		{
			if (HasActorFlag(actor, flag))
			{
				return;
			}

			if (!ActorsFlags.TryGetValue(actor, out HashSet<string> actorFlags))
			{
				actorFlags = new HashSet<string>();

				ActorsFlags.Add(actor, actorFlags);
			}

			if (actorFlags.Add(flag))
			{
				OnFlagChanged(actor, flag);
			}
		}

		public void RemoveActorFlag(Actors.PCActorInstance actor, string flag)
		{
			if (!HasActorFlag(actor, flag))
			{
				return;
			}

			if (ActorsFlags[actor].Remove(flag))
			{
				OnFlagChanged(actor, flag);
			}
		}

		public bool HasActorFlag(Actors.PCActorInstance actor, string flag)
		{
			return ActorsFlags.TryGetValue(actor, out HashSet<string> actorFlags) && actorFlags.Contains(flag);
		} 
		#endregion
	}
}
