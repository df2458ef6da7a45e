// Stand-in for the mod toolkit's ModBuildingSegmentData (ModsToolkit): the objects of one construction stage of a modded building.
using System;
using UnityEngine;

namespace ModsToolkit
{
    [Serializable]
    public class ModBuildingSegmentData
    {
        public GameObject[] Modules = new GameObject[0];
        public GameObject[] Scaffoldings = new GameObject[0];
        public GameObject[] ExclusiveModules = new GameObject[0];
    }
}
