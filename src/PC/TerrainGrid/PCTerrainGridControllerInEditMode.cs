/*
 * Holds inspector-visible references to the terrain grid controller and to the grid, building and
 * water managers, three of them filled by Zenject injection. It also holds public flags for water
 * animation, collision refresh and dirty terrain, and private cursor and mouse state. No member
 * shown here reads or writes any of them.
 */
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC.TerrainGrid
{
	[System.Serializable]
	public class PCTerrainGridControllerInEditMode : SerializedMonoBehaviour
	{

        [SerializeField, Inject] private PCTerrainGridManager TerrainGridManager;
        [SerializeField] private PCTerrainGridController TerrainGridController;
        [SerializeField, Inject] private PCBuildingManager BuildingManager;
        [SerializeField, Inject] private PCWaterManager WaterManager;
        
        
        public bool AnimateWater;
        public bool ForceAnimateWaterInGame;
		[HideInInspector] public bool DoRefreshCollision;
		
		[HideInInspector] public bool IsSomeTerrainDirty;
		[HideInInspector] public bool WasJustRefreshedCollision;
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStaticFieldsOnGameStart()
		{
		}


		private Vector2 MousePosition;

		private bool WasMouseClick;

		private bool WasCtrl;

		private Ray CursorRay;

	}
}
