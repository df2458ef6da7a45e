/*
 * Spawner that places the default building of the resource deposit resolved by its data instance;
 * the rest of its behaviour comes from PCSpawnerInstance.
 */
using UnityEngine;

namespace PC
{
    public class PCResourceDepositSpawnerInstance : PCSpawnerInstance
    {
        protected override IBuildableArchetype BuildableArchetype => Data.ResourceDepositToSpawn.DefaultBuilding;
    }
}
