/*
 * Changes construction costs of specific buildings. On initialization, each StringValues entry is
 * split on commas and parsed into a resource-to-amount dictionary, one per affected building at
 * the same position. TraitAction then sends every resource pair of each building's dictionary to
 * that building's traits manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PC.Traits
{
	public class PCTraitInstanceModifyConstructionCost : PCTraitInstanceModifyBuildingFeature
	{
		[SerializeField]
		[HideInInspector]
		private List<Dictionary<string, int>> Resources = new List<Dictionary<string, int>>();

		protected override void OnInitialization()
		{
			base.OnInitialization();
			// A list that already has entries is kept as is, so parsing runs only when it starts
			// empty.
			if (!Resources.IsNullOrEmpty())
			{
				return;
			}
			for (int i = 0; i < AffectedBuildings.Count; i++)
			{
				string[] resourceEntries = StringValues[i].Split(',');
				Resources.Add(PCResourceSet.GetParsedResources(resourceEntries));
			}
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			int index = 0;
			foreach (PCBuilding affectedBuilding in AffectedBuildings)
			{
				// Resources[index] is matched to the building by position, so Resources needs one
				// dictionary per affected building.
				foreach (KeyValuePair<string, int> resource in Resources[index])
				{
					affectedBuilding.BuildingTraitsManager.TraitModifyBuildingConstructionCost(resource, activate);
				}
				index++;
			}
		}
	}
}
