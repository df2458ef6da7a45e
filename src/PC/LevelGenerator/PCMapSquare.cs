/*
 * Declares the instance type for map square assets, plus an EType enum with Start, T1, T2 and T3.
 */
using PC.Citizens;
using UnityEngine;
using UnityEngine.SceneManagement;
using Nanomesh;
using IXRANEX;
using Object = UnityEngine.Object;

namespace PC.LevelGenerator
{
    public class PCMapSquare : VMAssetInstance<PCMapSquareAsset, PCDataMapSquaresTuple, PCMapSquare>
    {
        public enum EType { Start, T1, T2, T3 }
    }
}
