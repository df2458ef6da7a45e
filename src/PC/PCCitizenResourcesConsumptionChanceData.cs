/*
 * Stores, for each resource id, an amount to consume and a chance, in two dictionaries that share
 * the same keys. Lookups return zero for unknown ids. Add merges entries by summing amounts and
 * multiplying chances, and Remove reverses this by subtracting and dividing. The overloads that
 * take a whole instance apply these steps to each id of the other data set. GetResourceIds exposes
 * only the amount keys, so the overloads rely on every such id also having a chance, which Add
 * ensures.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCCitizenResourcesConsumptionChanceData : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public Dictionary<string, int> AmountByResourceId { get; private set; } = new();
        
        [field: SerializeField]
        public Dictionary<string, float> ChanceByResourceId { get; private set; } = new();

        public int GetAmountToConsume(string resourceId)
        {
            if (!AmountByResourceId.TryGetValue(resourceId, out int amount))
            {
                return 0;
            }

            return amount;
        }

        public float GetChance(string resourceId)
        {
            if (!ChanceByResourceId.TryGetValue(resourceId, out float chance))
            {
                return 0f;
            }

            return chance;
        }

        /// <summary>
        /// Returns the live key view of AmountByResourceId, not a copy.
        /// </summary>
        public IReadOnlyCollection<string> GetResourceIds()
        {
            return AmountByResourceId.Keys;
        }

        /// <summary>
        /// Amounts are summed, for example 2 + 3 = 5. A new id stores |chance| as given. An
        /// existing chance is multiplied, so 0.5 merged with 0.4 gives 0.2. A stored 0 is replaced
        /// instead, so 0 merged with 0.4 gives 0.4. Passing -0.4 acts like 0.4.
        /// </summary>
        public void Add(string resourceId, int resourceValue, float chance)
        {
            if (!AmountByResourceId.ContainsKey(resourceId))
            {
                AmountByResourceId.Add(resourceId, resourceValue);
            }
            else
            {
                AmountByResourceId[resourceId] += resourceValue;
            }

            // to prevent potential bugs
            chance = Mathf.Abs(chance);
            
            if (!ChanceByResourceId.ContainsKey(resourceId))
            {
                ChanceByResourceId.Add(resourceId, chance);
            }
            else
            {
                // A zero chance is never multiplied in, so merging data without a chance leaves
                // the stored value as it was.
                if (chance > 0f)
                {
                    if (ChanceByResourceId[resourceId] == 0f)
                    {
                        ChanceByResourceId[resourceId] = chance;
                    }
                    else
                    {
                        ChanceByResourceId[resourceId] *= chance;
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads both dictionaries of the other instance by each of its amount keys. This works
        /// because Add always writes an amount and a chance together.
        /// </summary>
        public void Add(PCCitizenResourcesConsumptionChanceData dataToAddFrom)
        {
            foreach (var resourceId in dataToAddFrom.GetResourceIds())
            {
                this.Add(resourceId, dataToAddFrom.AmountByResourceId[resourceId], dataToAddFrom.ChanceByResourceId[resourceId]);
            }
        }
        
        /// <summary>
        /// Reverses Add for a single id: subtracts the amount and divides by |chance|, so 0.2 with
        /// 0.4 removed gives 0.5. Ids that are not stored are ignored. Entries are never deleted,
        /// so an amount can drop to zero or below.
        /// </summary>
        public void Remove(string resourceId, int resourceValue, float chance)
        {
            if (AmountByResourceId.ContainsKey(resourceId))
            {
                AmountByResourceId[resourceId] -= resourceValue;
            }
            
            // A zero chance is skipped, which avoids dividing by zero.
            if (ChanceByResourceId.ContainsKey(resourceId) && chance != 0f)
            {
                ChanceByResourceId[resourceId] /= Mathf.Abs(chance);
            }
        }

        /// <summary>
        /// Removes each resource id of the other instance through the single-id Remove, using that
        /// instance's stored amount and chance.
        /// </summary>
        public void Remove(PCCitizenResourcesConsumptionChanceData dataToRemove)
        {
            foreach (var resourceId in dataToRemove.GetResourceIds())
            {
                this.Remove(resourceId, dataToRemove.AmountByResourceId[resourceId], dataToRemove.ChanceByResourceId[resourceId]);
            }
        }
    }
}
