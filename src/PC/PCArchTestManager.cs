/*
 * Asset holding the arch-test settings that PCArchTestController exposes: scene names, flags that
 * waive warehouse, region and material needs, building availability and build speed, plus a
 * watchman prefab and a default material.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCArchTestManager", menuName = "PC/ArchTestManager" )]
    public class PCArchTestManager : VMSerializableScriptableObject
    {
        public List<string> SceneNames;
        public bool IgnoreWarehouseConnection = true;
        public bool IgnoreRegionConnection = true;
        public bool IgnoreMaterialsNeed = true;

        public bool AllBuildingsAvailable = true;
        public bool InstantBuilding = true;

        public GameObject WatchmanPrefab;
        public Material DefaultMaterial;
    }
}
