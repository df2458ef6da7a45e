/*
 * Runtime wrapper around one resource deposit spawner asset. It resolves the deposit to spawn
 * through the deposit manager once, at Initialize. It then answers the spawn interval and object
 * limit for the current "amount of resources" difficulty, and passes the asset's ID and range
 * through unchanged.
 */
using System;
using PC.Scenarios;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCResourceDepositSpawnerDataInstance : VMSerializableScriptableObject, IPCSpawnerDataInstance
    {
        [Inject] private PCResourceDepositManager ResourceDepositManager;
        [SerializeField] private PCResourceDepositSpawnerAsset Data;


        public PCResourceDepositSpawnerAsset SpawnerAsset => Data;
        
        
        [field: SerializeField] public PCResourceDeposit ResourceDepositToSpawn { get; private set; }
        

        public void Initialize(PCResourceDepositSpawnerAsset data)
        {
            Data = data;
            // Needs the injected deposit manager, so it must run after injection.
            ResourceDepositToSpawn = ResourceDepositManager.GetResourceDeposit(Data.Data.ResourceDeposit);
        }
        
        
        public string Id => Data.ID;

        
        /// <summary>
        /// Picks an entry of the interval array by difficulty level. A null difficulty takes
        /// element 0 before the length check runs. The level is made zero-based and capped at the
        /// last index: level 3 reads index 2, but with only two entries it reads index 1. An empty
        /// array logs an error and gives an interval of 0.
        /// </summary>
        public int Interval(DifficultyLevel difficultyLevel)
        {
            if (difficultyLevel == null)
            {
                return Data.Data.IntervalDiffLvl[0];
            }
            
            if (Data.Data.IntervalDiffLvl.Length == 0)
            {
                Debug.LogError("incorrect data for IntervalDiffLvl");
                return 0;
            }
            int diffLevel = difficultyLevel.DifficultyLevelForCategory(DifficultyLevel.CategoryType.AmountOfResources) - 1; // -1 because the range starts from 1
            diffLevel = Math.Min(diffLevel, Data.Data.IntervalDiffLvl.Length - 1); // Adjust the index based on the array size
                
            return Data.Data.IntervalDiffLvl[diffLevel];
        }

        
        /// <summary>
        /// Difficulty levels 1 to 4 select limits Lvl0 to Lvl3, and a null difficulty also gives
        /// Lvl0. Any other level logs an error and falls back to the Lvl1 limit.
        /// </summary>
        public int ObjectLimit(DifficultyLevel difficultyLevel)
        {
            if (difficultyLevel == null)
            {
                return Data.Data.ObjectsLimitLvl0;
            }
            
            switch (difficultyLevel.DifficultyLevelForCategory(DifficultyLevel.CategoryType.AmountOfResources) - 1) // -1 because the range starts from 1
            {
                case 0: return Data.Data.ObjectsLimitLvl0;
                case 1: return Data.Data.ObjectsLimitLvl1;
                case 2: return Data.Data.ObjectsLimitLvl2;
                case 3: return Data.Data.ObjectsLimitLvl3;
                default:
                    Debug.LogError("unrecognised case");
                    return Data.Data.ObjectsLimitLvl1;
            }
        }


        public int Range => Data.Data.Range;
    }
}
