using UnityEngine;
using IXRANEX;

namespace PC
{
    /// <summary>
    /// Holds the game resource assets built from the game resources data sheet.
    /// </summary>
    [CreateAssetMenu(fileName = "PCResourceAssetSet", menuName = "PC/ResourceAssetSet")]
    public class PCResourceAssetSet : VMAssetSet<PCResourceAsset, PCDataGameResourcesSheet, PCDataGameResourcesTuple>
    {
    }
}
