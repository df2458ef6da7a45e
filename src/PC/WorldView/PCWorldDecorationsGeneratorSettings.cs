/*
 * Asset holding the settings for world decoration generation: the terrain grid manager that
 * supplies default terrain size and maximum height, the order decoration types are analyzed in,
 * per-type count limits with a default of 100, size ranges, layer masks and per-type prefab lists.
 */
using System.Collections.Generic;
using Nanomesh;
using PC.TerrainGrid;
using PC.WorldView.Birds;
using UnityEngine;
using IXRANEX;

namespace PC.WorldView
{
    [CreateAssetMenu(fileName = "PCWorldDecorationsGeneratorSettings ", menuName = "PC/World/PCWorldDecorationsGeneratorSettings")]
    public class PCWorldDecorationsGeneratorSettings : VMScriptableObject
    {
        public PCTerrainGridManager TerrainGridManager;
        public List<EDecorationType> AnalyzeByTypeOrder = new List<EDecorationType>();
        public int DefaultMaxDecorationsNumber = 100;
        public Dictionary<EDecorationType, int> MaxDecorationsNumber = new Dictionary<EDecorationType, int>();
        public Dictionary<EDecorationType, Vector2> SizeRange = new Dictionary<EDecorationType, Vector2>();
        
        public LayerMask AvailableLayersMask = 5;
        public LayerMask UnavailableLayersMask = 5;

        public Dictionary<EDecorationType, List<GameObject>> DecorationPrefabs = new Dictionary<EDecorationType, List<GameObject>>();
    }
}
