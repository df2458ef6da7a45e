/*
 * Runtime state of the deposit spawners. It holds one data instance per spawner asset ID and the
 * list of spawners created so far. Initialize builds the data instances from the manager's asset
 * set. CreateSpawner looks up an asset's ID, creates and places a spawner, and announces it
 * through an event. OnDestroy empties and drops both collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCResourceDepositSpawnersManagerState : VMSerializableScriptableObject
    {
        [SerializeField] private Dictionary<string, IPCSpawnerDataInstance> _SpawnerDataInstancesByID;
        [SerializeField] private List<PCSpawnerInstance> _Spawners;
        private IReadOnlyDictionary<string, IPCSpawnerDataInstance> SpawnerDataInstancesByID => _SpawnerDataInstancesByID;
        public IReadOnlyCollection<PCSpawnerInstance> Spawners => _Spawners;


        public event Action<PCSpawnerInstance> EventNonSerializedSpawnerCreated;
        
        
        public void Initialize(PCResourceDepositSpawnersManager spawnersManager)
        {
            // Both collections are created here, so CreateSpawner fails on null collections if
            // this has not run.
            SetParent(spawnersManager, "Data");
            
            _Spawners = new List<PCSpawnerInstance>();
            _SpawnerDataInstancesByID = new Dictionary<string, IPCSpawnerDataInstance>();
            foreach (var spawnerAsset in spawnersManager.SpawnersAssetSet.GetAssets())
            {
                var spawnerDataInstance = GenericFactory.Create<PCResourceDepositSpawnerDataInstance>(this);
                spawnerDataInstance.Initialize(spawnerAsset);
                // Dictionary.Add throws when two assets share an ID.
                _SpawnerDataInstancesByID.Add(spawnerAsset.Data.ID, spawnerDataInstance);
            }
        }
        
        
        /// <summary>
        /// An ID with no data instance logs a warning and returns null without creating anything.
        /// Otherwise the new spawner is added to the list and the creation event fires before it is
        /// returned.
        /// </summary>
        public PCSpawnerInstance CreateSpawner(IPCSpawnerAsset asset, Vector3 position)
        {
            if (!SpawnerDataInstancesByID.TryGetValue(asset.ID, out var dataInstance))
            {
                Debug.LogWarning("There is no resource spawner with ID: " + asset.ID);
                return null;
            }
            
            var spawnerInstance = GenericFactory.Create<PCResourceDepositSpawnerInstance>(this, "Instances");
            spawnerInstance.Initialize(dataInstance, position);
            _Spawners.Add(spawnerInstance);
            
            InvokeEventNonSerializedSpawnerCreated(spawnerInstance);
            return spawnerInstance;
        }
        
        
        /// <summary>
        /// Public, so code outside this class can raise the same event for a spawner it supplies.
        /// </summary>
        public void InvokeEventNonSerializedSpawnerCreated(PCSpawnerInstance spawner)
        {
            EventNonSerializedSpawnerCreated?.Invoke(spawner);
        }
        
        
        public override void OnDestroy()
        {
            base.OnDestroy();

            _Spawners?.Clear();
            _Spawners = null;

            _SpawnerDataInstancesByID?.Clear();
            _SpawnerDataInstancesByID = null;
        }
    }
}
