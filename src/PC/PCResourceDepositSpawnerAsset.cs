/*
 * Spawner asset that exposes its data row's ID and Range and holds an inspector-assigned area
 * effect prefab.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCResourceDepositSpawnerAsset : VMAsset<PCDataResourceSpawnersTuple>, IPCSpawnerAsset
    {
        public string ID => Data.ID;
        public int Range => Data.Range;
        
        [field: SerializeField]
        public GameObject AreaEffectPrefab { get; private set; }
    }
}
