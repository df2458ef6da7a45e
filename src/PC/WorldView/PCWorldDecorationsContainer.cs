/*
 * Holds analysed section data keyed by integer grid coordinates, serialized through the Odin base
 * class since Unity does not serialize dictionaries.
 */
using Sirenix.OdinInspector;
using System.Collections.Generic;
using UnityEngine;
using static PC.WorldView.PCWorldDecorationsGenerator;

namespace PC.WorldView
{
    public class PCWorldDecorationsContainer : SerializedMonoBehaviour
    {
        [SerializeField]
        public Dictionary<Vector2Int, AnalyzeSectionData> AnalyzedSections = new Dictionary<Vector2Int, AnalyzeSectionData>();
    }
}
