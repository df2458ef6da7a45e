/*
 * Base for spawners that, on a repeating timed event, try to place one structure of their
 * buildable archetype on a random free tile within range. The number of live placed structures is
 * capped by the difficulty-based limit. Structures it placed are tracked until the building
 * manager reports them disposed, which frees room under the cap. The tiles in range are not
 * serialized, so after deserialization they are rebuilt once the game has loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.TerrainGrid;
using Sirenix.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public abstract class PCSpawnerInstance : VMSerializableScriptableObject
    {
        /*-----------------------------------Injects-----------------------------------*/
        [Inject] private LazyInject<PCTerrainGridController> TerrainGridController;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private IGameManager GameManager;
        [Inject] private PCDefaults Defaults;

        /*-------------------------------------Data-------------------------------------*/
        [SerializeField] protected IPCSpawnerDataInstance Data;
        [SerializeField] private PCWorldObjectGridCoords GridCoords;
        [field: SerializeField] public PCTerrainGridTile PositionTile {get; private set;}
        [JsonIgnore] private List<PCTerrainGridTile> TilesInRange;
        public IReadOnlyCollection<PCTerrainGridTile> ProvideTilesInRange => TilesInRange;
        [SerializeField, OdinSerialize] private PCTimeTickBasedEvent SpawnEvent;
        [SerializeField] private HashSet<PCStructureInstance> CreatedInstances;
        [field: SerializeField] public IPCSpawnerDataInstance ProvideData => Data;

        protected abstract IBuildableArchetype BuildableArchetype { get; }

        
        /*------------------------------Initialization------------------------------*/
        public void Initialize(IPCSpawnerDataInstance dataInstance, Vector3 position)
        {
            Data = dataInstance;
            GridCoords = PoolingManager.Create<PCWorldObjectGridCoords>(this);
            SetPosition(position);
            CreatedInstances = new HashSet<PCStructureInstance>();
            SpawnEvent = PoolingManager.Create<PCTimeTickBasedEvent>()
                .Initialize(Data.Interval(Defaults.CurrentDifficultyLevel) + UnityEngine.Random.Range(0, 100), Spawn);

            BuildingManager.GetState().StructureInstanceDisposedEvent += OnStructureInstanceDisposed;
        }


        private bool CheckIfStructureInstanceIsInRange(PCStructureInstance structureInstance)
        {
            return structureInstance && PCWorldObjectController.IsInRange(Data.Range, GridCoords, structureInstance);
        }


        /*------------------------------Other------------------------------*/
        public void SetPosition(Vector3 position)
        {
            // Besides setting the tile, it rebuilds the grid coordinates and the list of tiles in
            // range for the new position.
            var controller = TerrainGridController.Value;
            PositionTile = controller.GetTileAtPos(position);
            if (PositionTile == null)
            {
                Debug.LogError("SetPosition() for " + Data?.Id + " - No Tile at: " + position);
            }

            GridCoords.Setup(PositionTile.GetLogisticPosition());
            TilesInRange = controller.GetNewListOfTilesInRange(Data.Range, GridCoords);
        }


        /// <summary>
        /// Does nothing while the placed count has reached the limit. Otherwise it tries tiles in a
        /// shuffled copy, so TilesInRange keeps its order, and stops at the first one where a
        /// structure instance is created. That way each call places at most one structure.
        /// </summary>
        private void Spawn(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            if (CreatedInstances.Count < Data.ObjectLimit(Defaults.CurrentDifficultyLevel))
            {
                List<PCTerrainGridTile> copyTilesInRange = TilesInRange.ToList();
                copyTilesInRange.Shuffle();

                var controller = TerrainGridController.Value;
                foreach (PCTerrainGridTile tile in copyTilesInRange)
                {
                    if (controller.IsAvailableAreaForNewObject(BuildableArchetype, tile.CenterPosition))
                    {
                        PCStructureContent structureContent = controller.WorldObjectController.CreateNewStructureAtTile(
                            BuildableArchetype,
                            tile);
                        // A deposit with nothing to build finishes at once and its command is
                        // already destroyed; the structure it placed stands.
                        if (structureContent?.GetStructureInstance())
                        {
                            structureContent.GetStructureInstance().LazyInitialization();
                            CreatedInstances.Add(structureContent.GetStructureInstance());
                            break;
                        }
                    }
                }
            }
            
            // Runs after every attempt, including at the limit or when no tile was free. For
            // example, with a limit of 3 and 3 placed, nothing spawns, but the next event is still
            // scheduled.
            SpawnEvent =  PoolingManager.Create<PCTimeTickBasedEvent>()
                .Initialize(Data.Interval(Defaults.CurrentDifficultyLevel), Spawn);
        }


        /// <summary>
        /// The event reports every disposed structure, and removing a structure this spawner did
        /// not create leaves the set unchanged.
        /// </summary>
        private void OnStructureInstanceDisposed(PCStructureInstance structureInstance)
        {
            CreatedInstances.Remove(structureInstance);
        }


        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                BuildingManager.GetState().StructureInstanceDisposedEvent -= OnStructureInstanceDisposed;
            }
            
            base.OnDestroy();

            TerrainGridController = null;
            Data = null;

            TilesInRange = null;
            PositionTile = null;

            // Unregisters Spawn from the pending event, so the event no longer calls back into
            // this spawner.
            if (SpawnEvent)
            {
                SpawnEvent.Unregister(Spawn);
            }
            SpawnEvent = null;
            CreatedInstances = null;
        }


        /// <summary>
        /// TilesInRange is excluded from JSON, so it is rebuilt from the restored grid coordinates
        /// once the game has finished loading.
        /// </summary>
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);

            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }


        private void OnGameLoaded()
        {
            // Unsubscribes first, so the rebuild runs once per deserialization.
            GameManager.EventGameLoaded -= OnGameLoaded;
            TilesInRange = TerrainGridController.Value.GetNewListOfTilesInRange(Data.Range, GridCoords);
        }
    }
}
