/*
 * Defines a ScriptableObject asset, creatable from the asset menu, that holds a list of expand
 * entries. Each entry pairs a list of segment data with a 3x3 grid of preferred neighbor cells.
 * The grid is stored as a flat 9-element bool array so that Unity can serialize it. The
 * PreferredLocations property converts between the flat form and the 3x3 form by raw byte copy.
 * Each entry also keeps a back reference to its parent set and an optional segment-data client,
 * which is stored as a plain Unity object.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC.WorldView
{
    [CreateAssetMenu(fileName = "New Road Path Expands Set", menuName = "RoadPath/New Road Path Expands Set")]
    public class RoadPathExpandsSet : SerializedScriptableObject,
                                      IRoadPathSegmentDataClient,
                                      IRoadPathDecorationToFrequencyClient
    {
        [Serializable]
        public class RoadPathExpandData
        {
            [SerializeField]
            [HideInInspector]
            public RoadPathExpandsSet ParentExpandsSet;

            [SerializeField]
            [HideInInspector]
            private UnityEngine.Object _RoadPathSegmentDataClient;

            [HideInInspector]
            public IRoadPathSegmentDataClient RoadPathSegmentDataClient
            {
                get { return _RoadPathSegmentDataClient as IRoadPathSegmentDataClient; }
                // The cast throws InvalidCastException for a non-null value that is not a
                // UnityEngine.Object. The getter returns null when the stored object does not
                // implement the interface.
                set { _RoadPathSegmentDataClient = (UnityEngine.Object) value; }
            }

            [SerializeField]
            [HideInInspector]
            private bool[] PreferredLocationsData = new bool[RoadPathExpandsSet.NeighborsCellsCount];

            public bool[,] PreferredLocations
            {
                get
                {
                    // Each call returns a fresh copy, so writing into the returned grid does not
                    // change the stored data.
                    bool[,] Copy = new bool[RoadPathExpandsSet.NeighborsTableSize, RoadPathExpandsSet.NeighborsTableSize];
                    Buffer.BlockCopy(PreferredLocationsData, 0, Copy, 0, RoadPathExpandsSet.NeighborsCellsCount);

                    return Copy;
                }
                private set
                {
                    Buffer.BlockCopy(value, 0, PreferredLocationsData, 0, RoadPathExpandsSet.NeighborsCellsCount);
                    NotifyParentAboutChange();
                }
            }

            [SerializeField]
            [HideInInspector]
            private List<RoadPathSegmentData> SegmentsData = new List<RoadPathSegmentData>() { new RoadPathSegmentData() };

            public List<RoadPathSegmentData> Segments
            {
                get { return SegmentsData; }
                private set
                {
                    // The comparison is by reference: assigning the same list instance again does
                    // not count as a change.
                    bool ValueChanged = SegmentsData != value;
                    SegmentsData = value;

                    if (ValueChanged)
                    {
                        NotifyParentAboutChange();
                    }
                }
            }

            private void NotifyParentAboutChange()
            {
                
            }
        }

        /// <summary>
        /// This must stay equal to NeighborsTableSize squared (3 * 3 = 9), because both
        /// PreferredLocations copies move this many bytes, one per bool.
        /// </summary>
        public const int NeighborsCellsCount = 9;
        public const int NeighborsTableSize = 3;

        [SerializeField]
        public List<RoadPathExpandData> Expands = new List<RoadPathExpandData>()
                                                  {
                                                      new RoadPathExpandData(),
                                                  };

        [HideInInspector]
        public int LastUpdateTimeStamp;
    }
}
