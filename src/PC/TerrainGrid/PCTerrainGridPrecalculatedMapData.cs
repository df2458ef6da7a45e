/*
 * Asset holding an array of precalculated section data; the SectionsData getter returns that same
 * array.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC.TerrainGrid
{
	[JsonIgnoreSerialization]
	public class PCTerrainGridPrecalculatedMapData : SerializedScriptableObject
	{
		[SerializeField]
		private PCTerrainGridPrecalculatedSectionData[] _SectionsData;

		public PCTerrainGridPrecalculatedSectionData[] SectionsData => _SectionsData;
	}
}
