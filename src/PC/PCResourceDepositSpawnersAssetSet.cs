/*
 * Asset set that binds deposit spawner assets to their spreadsheet sheet and row type, and can be
 * created from the editor asset menu.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCResourceDepositSpawnersAssetSet", menuName = "PC/Assets/PCResourceDepositSpawnersAssetSet")]
    public class PCResourceDepositSpawnersAssetSet : VMAssetSet<PCResourceDepositSpawnerAsset, PCDataResourceSpawnersSheet, PCDataResourceSpawnersTuple>
    {
    }
}
