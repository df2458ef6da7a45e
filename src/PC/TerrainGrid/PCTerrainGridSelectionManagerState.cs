using IXRANEX;
using Zenject;
using UnityEngine;

namespace PC.TerrainGrid
{
    /// <summary>
    /// Class containing the state for the TerrainGridSelectionManager.
    /// </summary>
    /// <seealso cref="VM.VMSerializableScriptableObject" />
    public class PCTerrainGridSelectionManagerState : VMSerializableScriptableObject
    {
        [Inject]
        private VMGenericFactory GenericFactory;

        [Inject]
        private PCTerrainGridManager TerrainGridManager;
        
        #region -- Fields --

        /// <summary>
        /// The last selected tile
        /// </summary>
        [field: SerializeField]
        public PCTerrainGridTile LastSelectedTile { get; set; }

        /// <summary>
        /// The last selected grid coordinates
        /// </summary>
        [field: SerializeField]
        public PCWorldObjectGridCoords LastSelectedGridCoords { get; set; }

        #endregion
        #region --Unity methods--

        /// <summary>
        /// Initializes the member state variables.
        /// </summary>
        public void Initialize()
        {
            // Creates the one coordinates instance that NotifyCoordinatesSelected later refills in
            // place.
            LastSelectedGridCoords = PoolingManager.Create<PCWorldObjectGridCoords>(TerrainGridManager.GetState());
        }

        /// <summary>
        /// Unity's method called when destroying this ScriptableObject.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            // Reset selected tile
            LastSelectedTile = null;
            
            // Reset selected coordinates
            LastSelectedGridCoords = null;
        }
        
        #endregion
    }
}
