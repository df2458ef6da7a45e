using IXRANEX;

namespace PC.LevelGenerator
{
    /// <summary>
    /// Asset set holding every map square asset.
    /// </summary>
    [UnityEngine.CreateAssetMenu(fileName = "PCMapSquareAssetSet", menuName = "PC/Level Generator/PCMapSquareAssetSet")]
    public class PCMapSquareAssetSet : VMAssetSet<PCMapSquareAsset, PCDataMapSquaresSheet, PCDataMapSquaresTuple>
    {
        
    }
}
