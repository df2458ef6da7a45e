/*
 * Holds a set of law ids and, on unlock, tries to establish each one that exists and isn't
 * established yet, skipping base conditions. The HashSet drops duplicate ids, so each law is tried
 * at most once per call.
 */
using System.Collections.Generic;
using PC.Laws;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
	public class PCTraitLawContentUnlocker : VMSerializableScriptableObject, IPCTraitContentUnlockerProvider
	{
		[SerializeField]
		private HashSet<string> LawUnlocksByID = new HashSet<string>();

		[Inject]
		private PCLawManager LawManager;

		public void Initialize(List<string> lawIds)
		{
			foreach (string lawId in lawIds)
			{
				LawUnlocksByID.Add(lawId);
			}
		}

		public void Unlock(bool unlockState)
		{
			// Passing false returns here, so this class never un-establishes a law.
			if (!unlockState)
			{
				return;
			}
			if (LawUnlocksByID.IsNullOrEmpty())
			{
				return;
			}
			foreach (string lawId in LawUnlocksByID)
			{
				// Unknown ids, laws failing Unity's truth check, and laws that are already
				// established are all skipped.
				if (LawManager.TryGetLawById(lawId, out var lawInstance) && (bool)lawInstance && !lawInstance.Established)
				{
					lawInstance.TryToEstablish(null, ignoreBaseConditions: true);
				}
			}
		}
	}
}
