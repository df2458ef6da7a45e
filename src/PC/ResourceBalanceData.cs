/*
 * Keeps a per-category integer balance of resource changes, storing only nonzero totals so that an
 * absent key reads as zero. Adding, replacing and reading all go through the same zero-aware set
 * and get logic.
 */
using System;
using System.Collections.Generic;
using IXRANEX;
using UnityEngine;
using Zenject;

namespace PC
{
	public class ResourceBalanceData : VMSerializableScriptableObject
	{
		[SerializeField] private Dictionary<EResourceBalanceType, int> ValuesByTypes = new Dictionary<EResourceBalanceType, int>();
		
		/// <summary>
		/// Clears this balance, then copies every category except None from the other one; zero
		/// values stay absent.
		/// </summary>
		public void ReplaceBalanceDataValues(ResourceBalanceData balanceToReplaceWith)
		{
			ResetBalance();
			foreach (EResourceBalanceType type in Enum.GetValues(typeof(EResourceBalanceType)))
			{
				if (type == EResourceBalanceType.None)
				{
					continue;
				}
				
				int balance = balanceToReplaceWith.GetBalanceValue(type);
				SetValueByType(balance, type);
			}
		}

		public void AddValueToBalanceType(int value, EResourceBalanceType type)
		{
			// Adding -5 to a Consumption total of 5 yields 0, which removes the key.
			int newValue = value;
			if (ValuesByTypes.TryGetValue(type, out int currentValueInBalance))
			{
				newValue += currentValueInBalance;
			}
			
			SetValueByType(newValue, type);
		}
		
		private void SetValueByType(int value, EResourceBalanceType type)
		{
			// Zero removes the entry rather than storing it, so the dictionary holds only nonzero
			// categories.
			if (value != 0)
			{
				ValuesByTypes[type] = value;
				return;
			}
			
			ValuesByTypes.Remove(type);
		}

		public int GetBalanceValue(EResourceBalanceType type)
		{
			if (!ValuesByTypes.TryGetValue(type, out int value))
			{
				return 0;
			}

			return value;
		}

		public void ResetBalance()
		{
			ValuesByTypes.Clear();
		}

		public enum EResourceBalanceType
		{
			Extraction,
			BuildingProduction,
			Consumption,
			Events,
			None
		}
	}
}
