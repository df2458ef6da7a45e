/*
 * ScriptableObject asset, creatable from the asset menu, that lists candidate segment data for a
 * road path. It also holds a segment width and length of 1 to 20 tiles and a table of decoration
 * frequencies. A new asset starts with one empty segment entry.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PC.WorldView
{
    [CreateAssetMenu(fileName = "New Road Path Segments Set", menuName = "RoadPath/New Road Path Segments Set")]
    public class RoadPathSegmentsSet : SerializedScriptableObject,
                                       IRoadPathSegmentDataClient,
                                       IRoadPathDecorationToFrequencyClient
    {
        [HideInInspector]
        public int LastUpdateTimeStamp;

        [SerializeField]
        public List<RoadPathSegmentData> Segments = new List<RoadPathSegmentData>()
                                                    {
                                                        new RoadPathSegmentData()
                                                    };

        [Range(1, 20)]
        public int SegmentWidth = 1;

        [Range(1, 20)]
        public int SegmentLength = 1;

        /// <summary>
        /// Created together with the asset, so a fresh set never has a null frequency table.
        /// </summary>
        [SerializeField]
        public RoadPathDecorationToFrequency DecorationToFrequency = new RoadPathDecorationToFrequency();
    }
}
