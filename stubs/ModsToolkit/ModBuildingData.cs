// Stand-in for the mod toolkit's ModBuildingData (ModsToolkit): the component a modded building prefab carries; it holds the values the game copies into its own components.
using UnityEngine;
using UnityEngine.Events;

namespace ModsToolkit
{
    public class ModBuildingData : MonoBehaviour
    {
        public bool IsPrimitive;
        public bool IsTexturedPrefab = true;
        public Vector2Int PreferredGridSize = Vector2Int.one;

        public float PercentLimit = 1f;
        public Vector2 PercentLimitRandomRange = Vector2.one;
        public ModBuildingSegmentData[] Segments = new ModBuildingSegmentData[0];
        public UnityEvent OnFinalizedConstructionEvent;

        public GameObject[] ObjectsVisibleInWorkPhase = new GameObject[0];
        public GameObject[] ObjectsVisibleInLeisurePhase = new GameObject[0];
        public GameObject[] ObjectsVisibleInRestPhase = new GameObject[0];
        public GameObject[] ObjectsVisibleInEmergencyShift = new GameObject[0];
    }
}
