/*
 * Holds scaling quotients as (current, previous) pairs: one per condition target, plus a city pair
 * used when the target is null. Initialize sets the city pair to (1, 1), and a target with no
 * entry reads as 1. TryUpdateQuotients moves current into previous whenever a clearly different
 * value arrives, and reports whether anything changed.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
	public class PCTraitInstanceQuotientManager : VMSerializableScriptableObject
	{
		[SerializeField]
		protected Dictionary<ITraitConditionTarget, (float, float)> ConditionTargetQuotients = new Dictionary<ITraitConditionTarget, (float, float)>();

		[SerializeField]
		protected (float, float) CityQuotient;

		public void Initialize()
		{
			// Without this call, a fresh instance's city pair stays at its default (0, 0), so city
			// reads return 0.
			CityQuotient = (1f, 1f);
		}

		public float GetQuotient(ITraitConditionTarget target = null)
		{
			return GetQuotient(target, previous: false);
		}

		public float GetPreviousQuotient(ITraitConditionTarget target)
		{
			return GetQuotient(target, previous: true);
		}

		private float GetQuotient(ITraitConditionTarget target, bool previous = false)
		{
			if (target != null)
			{
				// Unknown targets read as 1 for both current and previous.
				if (!ConditionTargetQuotients.TryGetValue(target, out (float, float) value))
				{
					return 1f;
				}
				if (!previous)
				{
					return value.Item1;
				}
				return value.Item2;
			}
			if (!previous)
			{
				return CityQuotient.Item1;
			}
			return CityQuotient.Item2;
		}

		public bool TryUpdateQuotients(ITraitConditionTarget target, float newValue)
		{
			if (target != null)
			{
				if (!ConditionTargetQuotients.ContainsKey(target))
				{
					// A new target starts with previous set to 1, matching what it read before it
					// had an entry. For example, a first update to 1.2 stores (1.2, 1).
					ConditionTargetQuotients.Add(target, (newValue, 1f));
					return true;
				}
				// Values within Mathf.Approximately of the current one return false and leave the
				// pair unchanged. For example, (1.2, 1) updated with 0.8 becomes (0.8, 1.2).
				if (!Mathf.Approximately(newValue, ConditionTargetQuotients[target].Item1))
				{
					float previousQuotient = ConditionTargetQuotients[target].Item1;
					ConditionTargetQuotients[target] = (newValue, previousQuotient);
					return true;
				}
			}
			else if (!Mathf.Approximately(newValue, CityQuotient.Item1))
			{
				// Current is copied into previous before it is overwritten; reversing these two
				// lines would lose the old value.
				CityQuotient.Item2 = CityQuotient.Item1;
				CityQuotient.Item1 = newValue;
				return true;
			}
			return false;
		}
	}
}
