/*
 * Stores one integer difficulty level per category and turns it into a value picked from a
 * caller's array. Levels can be filled from an array in enum order, copied from another instance,
 * or set to one value for every category. Reads fall back to level 2 for any category that was
 * never set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Scenarios
{
    public class DifficultyLevel : VMSerializableScriptableObject
    {
        public enum CategoryType
        {
            AmountOfResources = 1,
            SocialMoods,
            DiseasesIntensity,
            GoodsConsumption
        }

        public const int DefaultDifficultyLevelValue = 2;

        [SerializeField]
        Dictionary<CategoryType, int> LevelByCategory = new Dictionary<CategoryType, int>();

        /// <summary>
        /// Values go to categories in the order Enum.GetValues returns them, which is ascending
        /// underlying value, so AmountOfResources comes first. Categories past the end of the array
        /// get DefaultDifficultyLevelValue. For example, {3, 1} gives AmountOfResources 3,
        /// SocialMoods 1, and the other two 2.
        /// </summary>
        public void Initialize(int[] data)
        {
            int i = 0;
            Array categoies = Enum.GetValues(typeof(CategoryType));
            foreach (CategoryType category in categoies)
            {
                LevelByCategory[category] = i < data.Length ? data[i] : DefaultDifficultyLevelValue;
                i++;
            }
        }

        /// <summary>
        /// Only keys present in the source are copied. Categories absent there keep their current
        /// value here.
        /// </summary>
        public void Initialize(DifficultyLevel objectToCopy)
        {
            foreach (CategoryType category in objectToCopy.LevelByCategory.Keys)
            {
                LevelByCategory[category] = objectToCopy.LevelByCategory[category];
            }
        }

        public void Initialize(int lvl)
        {
            SetDifficultyLvl(lvl);
        }

        public void SetDifficultyLvl(int lvl)
        {
            Array categoies = Enum.GetValues(typeof(CategoryType));
            foreach (CategoryType category in categoies)
            {
                LevelByCategory[category] = lvl;
            }
        }

        public void SetDifficultyLevel(int lvl, CategoryType category)
        {
            LevelByCategory[category] = lvl;
        }

        public int DifficultyLevelForCategory(CategoryType category)
        {
            return LevelByCategory.TryGetValue(category, out int lvl) ? lvl : DefaultDifficultyLevelValue;
        }

        /// <summary>
        /// Levels are treated as 1-based, so level 3 picks data[2]. Levels of 0 or below clamp to
        /// data[0], and a level past the end picks the last element: level 5 with three elements
        /// returns data[2]. The data array must not be empty.
        /// </summary>
        public T SelectBracketValueForCategory<T>(CategoryType category, T[] data)
        {
            int trueLevel = Math.Max(1, DifficultyLevelForCategory(category)) - 1;

            if (data.Count() <= trueLevel)
                return data.Last();

            return data[trueLevel];
        }
    }
}
