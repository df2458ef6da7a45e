/*
 * Keeps running totals per citizen tribe: the sum of status weights, how many samples were added,
 * and how often each status instance appeared across those samples. AddData creates or updates a
 * tribe's entry. The getters return 0 or null for tribes that have no entry. RemoveAllSampleData
 * empties every tribe.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Citizens.Needs;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC;

public class PCBuildingCategoryStatusSample
{
	public Dictionary<PCCitizenTribe, PCBuildingCategoryStatusSampleData> TribeToStatusCategoryValue = new Dictionary<PCCitizenTribe, PCBuildingCategoryStatusSampleData>();

	public void AddData(PCCitizenTribe tribe, int statusWeight, HashSet<PCCitizenStatusInstance> totalCitizenStatuses)
	{
		PCBuildingCategoryStatusSampleData dataByTribe = null;
		// The first sample for a tribe starts its entry at DataCount 1, and later samples add to
		// it. For example, weights 3 then 5 give WeightValue 8 and DataCount 2.
		if (TribeToStatusCategoryValue.TryGetValue(tribe, out dataByTribe))
		{
			dataByTribe.WeightValue += statusWeight;
			dataByTribe.DataCount++;
		}
		else
		{
			dataByTribe = new PCBuildingCategoryStatusSampleData();
			dataByTribe.WeightValue = statusWeight;
			dataByTribe.DataCount = 1;
			TribeToStatusCategoryValue.Add(tribe, dataByTribe);
		}
		// A null or empty set still records the weight and the count but leaves the status counts
		// unchanged.
		if (totalCitizenStatuses != null && totalCitizenStatuses.Count > 0)
		{
			foreach (PCCitizenStatusInstance totalCitizenStatus in totalCitizenStatuses)
			{
				// A HashSet holds no duplicates, so each count is the number of AddData calls
				// whose set held that status.
				if (dataByTribe.CountPerStatus.TryGetValue(totalCitizenStatus, out var count))
				{
					dataByTribe.CountPerStatus[totalCitizenStatus] = count + 1;
				}
				else
				{
					dataByTribe.CountPerStatus.Add(totalCitizenStatus, 1);
				}
			}
		}
	}

	public void RemoveAllSampleData()
	{
		TribeToStatusCategoryValue.Clear();
	}

	public bool HasTribe(PCCitizenTribe tribe)
	{
		return TribeToStatusCategoryValue.ContainsKey(tribe);
	}

	/// <summary>
	/// An absent tribe and a tribe whose weights sum to zero both return 0; HasTribe tells them
	/// apart.
	/// </summary>
	public int GetWeightValueByTribe(PCCitizenTribe tribe)
	{
		PCBuildingCategoryStatusSampleData dataByTribe = GetDataByTribe(tribe);
		if (dataByTribe != null)
		{
			return dataByTribe.WeightValue;
		}
		return 0;
	}

	public int GetDataCountByTribe(PCCitizenTribe tribe)
	{
		PCBuildingCategoryStatusSampleData dataByTribe = GetDataByTribe(tribe);
		if (dataByTribe != null)
		{
			return dataByTribe.DataCount;
		}
		return 0;
	}

	public PCBuildingCategoryStatusSampleData GetDataByTribe(PCCitizenTribe tribe)
	{
		if (TribeToStatusCategoryValue.TryGetValue(tribe, out var value))
		{
			return value;
		}
		return null;
	}
}

public class PCBuildingCategoryStatusSampleData
{
	public int WeightValue;

	public int DataCount;

	public Dictionary<PCCitizenStatusInstance, int> CountPerStatus = new Dictionary<PCCitizenStatusInstance, int>();
}
