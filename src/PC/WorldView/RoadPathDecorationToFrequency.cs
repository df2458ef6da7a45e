/*
 * Serializable dictionary that maps a decoration GameObject to its DecorationFrequencyData, and
 * also acts as a segment-data client. The serialized DecorationToFrequency property just returns
 * the instance itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.WorldView
{
    [Serializable]
    public class RoadPathDecorationToFrequency : SerializableDictionary<GameObject, DecorationFrequencyData>,
                                                 IRoadPathSegmentDataClient
    {
        [SerializeField]
        private RoadPathDecorationToFrequency DecorationToFrequency
        {
            get { return this; }
        }

        public IRoadPathDecorationToFrequencyClient RoadPathDecorationToFrequencyClient;

        private IReadOnlyList<RoadPathSegmentData> LastRefreshDecorationsToFrequencySegments;

        [HideInInspector]
        public int LastUpdateTimeStamp;
    }
}
