/*
 * Unlocks buildings, traits and laws when activated. Initialize parses each TargetIDs entry as
 * "Kind,Id", groups the ids under the kinds Building, Trait and Law, and creates one unlocker for
 * each kind that has ids. TraitAction forwards the activate flag to every unlocker in list order.
 * The getters return the trait or building unlocker if one was created, otherwise null.
 */
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceUnlockContent : PCTraitInstance
	{
		[SerializeField]
		private List<IPCTraitContentUnlockerProvider> Unlockers = new List<IPCTraitContentUnlockerProvider>();

		[SerializeField]
		private List<string[]> TargetsEntries;

		public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
		{
			base.Initialize(trait, activatorType, activatorID);
			// Entries of any other kind are parsed but match none of the filters below, so they
			// are ignored.
			TargetsEntries = GetParsedData(TargetIDs);
			List<string> buildingIds = (from entry in TargetsEntries
				where entry[0] == "Building"
				select entry[1]).ToList();
			// A kind with no ids gets no unlocker, so its getter returns null.
			if (!buildingIds.IsNullOrEmpty())
			{
				PCTraitBuildingContentUnlocker buildingUnlocker = GenericFactory.Create<PCTraitBuildingContentUnlocker>(this);
				buildingUnlocker.Initialize(buildingIds);
				Unlockers.Add(buildingUnlocker);
			}
			List<string> traitIds = (from entry in TargetsEntries
				where entry[0] == "Trait"
				select entry[1]).ToList();
			if (!traitIds.IsNullOrEmpty())
			{
				PCTraitTraitContentUnlocker traitUnlocker = GenericFactory.Create<PCTraitTraitContentUnlocker>(this);
				// Unlike the other unlockers, the trait unlocker is also given this trait
				// instance.
				traitUnlocker.Initialize(traitIds, this);
				Unlockers.Add(traitUnlocker);
			}
			List<string> lawIds = (from entry in TargetsEntries
				where entry[0] == "Law"
				select entry[1]).ToList();
			if (!lawIds.IsNullOrEmpty())
			{
				PCTraitLawContentUnlocker lawUnlocker = GenericFactory.Create<PCTraitLawContentUnlocker>(this);
				lawUnlocker.Initialize(lawIds);
				Unlockers.Add(lawUnlocker);
			}
		}

		protected override bool CanBeActivated()
		{
			// Allowed only when conditions target neither clusters nor tribes; trait scale isn't
			// checked.
			if (!ConditionsTargetClusters)
			{
				return !ConditionsTargetTribes;
			}
			return false;
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			Unlockers.ForEach(delegate(IPCTraitContentUnlockerProvider unlocker)
			{
				unlocker.Unlock(activate);
			});
		}

		public PCTraitTraitContentUnlocker GetTraitContentUnlocker()
		{
			// FirstOrDefault yields null when no trait unlocker exists, and the cast passes that
			// null through.
			return Unlockers.FirstOrDefault((IPCTraitContentUnlockerProvider unlocker) => unlocker is PCTraitTraitContentUnlocker) as PCTraitTraitContentUnlocker;
		}

		public PCTraitBuildingContentUnlocker GetBuildingContentUnlocker()
		{
			return Unlockers.FirstOrDefault((IPCTraitContentUnlockerProvider unlocker) => unlocker is PCTraitBuildingContentUnlocker) as PCTraitBuildingContentUnlocker;
		}

		public static List<string[]> GetParsedData(string[] data)
		{
			List<string[]> parsedEntries = new List<string[]>();
			// A null array throws here, while null elements are skipped.
			foreach (string text in data)
			{
				if (text != null)
				{
					string[] parts = text.Split(',');
					// Only entries that split into exactly two parts are kept. For example,
					// "Law,X" gives ["Law", "X"], while "Law" or "Law,X,Y" are dropped. Parts
					// aren't trimmed, so " Law,X" won't match the Law kind.
					if (parts.Length == 2)
					{
						parsedEntries.Add(parts);
					}
				}
			}
			return parsedEntries;
		}
	}
}
