/*
 * Leader comment asset that turns its data row's conditions into PCConditionDescription objects.
 * It offers them both as a list and grouped by the runtime type of each condition. ParseConditions
 * builds the list, and the grouping is built lazily from that list on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Conditions;
using UnityEngine;
using IXRANEX;
namespace PC.Citizens
{
	public class PCCitizenLeaderCommentAsset : VMAsset<PCDataCitizenLeadersCommentsTuple>
	{
		public IReadOnlyDictionary<Type, List<PCConditionDescription>> ConditionTypeToDescriptions
		{
			get
			{
				// The grouping is cached after first access and is not serialized, so it is
				// rebuilt once per load; a later ParseConditions call does not refresh a cache
				// that is already built.
				if (this._ConditionTypeToDescriptions == null)
				{
					this._ConditionTypeToDescriptions = new Dictionary<Type, List<PCConditionDescription>>();
					foreach (PCConditionDescription conditionDescription in this.ConditionDescriptions)
					{
						Type type = conditionDescription.Condition.GetType();
						List<PCConditionDescription> list;
						if (!this._ConditionTypeToDescriptions.TryGetValue(type, out list))
						{
							list = new List<PCConditionDescription>();
							this._ConditionTypeToDescriptions.Add(type, list);
						}
						list.Add(conditionDescription);
					}
				}
				return this._ConditionTypeToDescriptions;
			}
		}

		public IReadOnlyList<PCConditionDescription> ConditionDescriptionsReadOnly
		{
			get
			{
				return this.ConditionDescriptions;
			}
		}

		public void ParseConditions()
		{
			// Each description gets its position in Data.Conditions as its index, so the third
			// condition gets 2.
			this.ConditionDescriptions = this.Data.Conditions
				.Select((condition, index) => new PCConditionDescription(condition, index)).ToList<PCConditionDescription>();
		}

		[SerializeField]
		private List<PCConditionDescription> ConditionDescriptions;

		[NonSerialized]
		private Dictionary<Type, List<PCConditionDescription>> _ConditionTypeToDescriptions;
	}
}
