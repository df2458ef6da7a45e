using Clockmaker;
using UnityEditor;
using PC.Citizens;
using PC.Levels;
using UnityEngine;
using UnityEngine.SceneManagement;
using Nanomesh;
using PC.Bonuses;
using PC.Editor;
using PC.Pathfinding;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.LevelGenerator
{
    /// <summary>
    /// Asset instance for one map square; EType lists its square kinds.
    /// </summary>
    public class PCMapSquare : VMAssetInstance<PCMapSquareAsset, PCDataMapSquaresTuple, PCMapSquare>
    {
        public enum EType { Start, T1, T2, T3 }
    }
}
