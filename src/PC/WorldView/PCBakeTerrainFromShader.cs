/*
 * Holds settings for baking terrain from a shader: a camera, a height offset, a colour threshold
 * and reference colours for soil, grass, rocks, sand, road and concrete, plus PNG and progress
 * fields. It deactivates itself on Start and reads time as the clock's millisecond part.
 */
using UnityEngine;
using System;
using Sirenix.OdinInspector;

namespace PC.WorldView
{
    public class PCBakeTerrainFromShader : SerializedMonoBehaviour
    {
        public Camera TerrainCamera;
        public float HeightOffset;

        public float ColorThreshold = 1.0f;
        public Color SoilReferenceColor;
        public Color GrassReferenceColor;
        public Color RocksReferenceColor;
        public Color SandReferenceColor;
        public Color RoadReferenceColor;
        public Color ConcreteReferenceColor;

        public bool PNGWithAlpha = true;

        public bool SavePNG = false;

        private float Progress;
        private float MaxProgress;
        private float LastUpdateProgressTime;
        private int SmoothCount = 1;

        void Start()
        {
            gameObject.SetActive(false);
        }
        float GetCurrentTime()
        {
            return DateTime.Now.Millisecond;
        }
    }
}
