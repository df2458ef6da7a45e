/*
 * One placed road piece, tied to its road type and its structure instance. Initialize parents it
 * under the structure, refreshes the grid area, raises the created event, adds a bridge controller
 * for bridges, and registers visibility for regions connectors. Instances loaded from a save wait
 * for the game loaded event before they refresh tile data. Deconstruction is either immediate or
 * runs through a command tracked in DeconstructionCommand. Disposal unbinds, unregisters, raises
 * the disposed event, and then hands control to the road type's OnInstanceDisposed, which refunds
 * and destroys the instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PC.Buildings;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticRoadInstance : PCStructureContent, IBuildableInstance, IVisibleArchetype, IDisposableInstance, IDeconstructableInstance, IStructureDetailsProvider
    {
        /// <summary>
        /// Set in Initialize. Most queries on this class forward to it, so they cannot work before
        /// Initialize.
        /// </summary>
        [field: SerializeField]
        public PCLogisticRoad LogisticRoad { get; private set; }
        
        [Inject]
        private IGameManager GameManager;
        
        [Inject]
        private PCLogisticManager LogisticManager;

        [Inject]
        private PCDefaults Defaults;
        
        /// <summary>
        /// A non-null value means deconstruction is in progress. It is cleared on cancel, on
        /// dispose of the same command, and when the command fails to initialize.
        /// </summary>
        [SerializeField]
        private PCDeconstructionCommand DeconstructionCommand;

        /// <summary>
        /// Created only for bridges, so it stays null for other kinds; OnDisposed uses a
        /// null-conditional call for that reason.
        /// </summary>
        [SerializeField]
        private PCStructureStateBridgeController StateBridgeController;

        [field: SerializeField]
        public event Action<PCLogisticRoadInstance> EventRoadDisposed;

        public override IBuildableArchetype GetBuildableArchetype()
        {
            return LogisticRoad;
        }

        /// <summary>
        /// SetParent and InitializeContent have to come first, because the refresh right after them
        /// reads StructureInstance.
        /// </summary>
        public void Initialize(PCLogisticRoad road, PCStructureInstance structureInstance)
        {
            LogisticRoad = road;
            
            SetParent(structureInstance);
            InitializeContent(EStructureType.Road, structureInstance);

            StructureInstance.RefreshGridArea();
            
            LogisticManager.GetState().InvokeEventLogisticRoadCreated(this);
            
            if (IsBridge())
            {
                StateBridgeController = GenericFactory.Create<PCStructureStateBridgeController>(this);
                StateBridgeController.Initialize(this);
            }

            RefreshTileData();
        }

        /// <summary>
        /// Undoes the subscription made during deserialization. Removing a handler that was never
        /// added has no effect on a C# event.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                GameManager.EventGameLoaded -= OnGameLoaded;
            }
            
            base.OnDestroy();
        }

        /// <summary>
        /// Tile data for loaded instances is refreshed when the game loaded event fires, not at
        /// deserialization time.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// A one-shot handler: it removes itself, then refreshes.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            RefreshTileData();
        }

        private void RefreshTileData()
        {
            // Only regions connectors register as visibility observers, using the citizen
            // perception value. OnDisposed unregisters for every kind.
            if (IsRegionsConnector())
            {
                PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(Defaults.Data.CitizenPerception, StructureInstance.GridCoords, this);
            }

            CheckIsObstacle();
        }

        private void CheckIsObstacle()
        {
        }

        /// <summary>
        /// Raises the deconstructing event, then disposes this content and then its structure, with
        /// no command and no production time.
        /// </summary>
        public void DeconstructRoadImmediately()
        {
            LogisticManager.GetState().InvokeEventLogisticRoadDeconstructing(this);
            Dispose();
            GetStructureInstance().Dispose();
        }

        /// <summary>
        /// The checks run in this order: zero production points, the instant building test flag, an
        /// ongoing deconstruction (logged), then forceImmediately. So an instance already being
        /// deconstructed is not torn down, even when forced. Every path returns null.
        /// </summary>
        public PCDeconstructionCommand DeconstructRoad(Action<PCDeconstructionCommand> beforeRunAction = null, bool forceImmediately = false)
        {
            if (LogisticRoad.Asset.Data.ConstructingProductionPoints == 0)
            {
                DeconstructRoadImmediately();
                return null;
            }
            
            if (PCArchTestController.Instance && PCArchTestController.Instance.InstantBuilding)
            {
                DeconstructRoadImmediately();
                return null;
            }

            if (IsDuringDeconstruction())
            {
                Debug.LogError("DeconstructDeconstructBuilding: IsDuringDemounting! - We shouldn't be here!");
                return null;
            }
            
            if (forceImmediately)
            {
                DeconstructRoadImmediately();
                return null;
            }

            LogisticManager.GetState().InvokeEventLogisticRoadDeconstructing(this);
            
            // The command is stored before Initialize, so IsDuringDeconstruction already reports
            // true while it initializes.
            PCDeconstructionProductionCycleCommand command = GenericFactory.Create<PCDeconstructionProductionCycleCommand>(StructureInstance);
            DeconstructionCommand = command;
            
            // If Initialize fails, the command is cleared, so IsDuringDeconstruction reports
            // false again.
            if (command.Initialize(this))
            {
                // Listeners are attached before Run, as in ConstructRoad.
                if (beforeRunAction != null)
					command.AfterProductionCycleCreatedEventListeners += beforeRunAction;
				
                command.InitializeContent(EStructureType.DeconstructionCommand, GetStructureInstance());
                command.Run();
            }
            else
            {
                DeconstructionCommand = null;
            }

            return null;
        }

        /// <summary>
        /// The field is cleared only when it holds this exact command, so a callback from another
        /// command leaves the current one in place.
        /// </summary>
        public void OnDeconstructionCommandCanceled(PCDeconstructionCommand demountCommand)
        {
            if (DeconstructionCommand != null && DeconstructionCommand == demountCommand)
            {
                DeconstructionCommand = null;
            }
        }

        /// <summary>
        /// The instance is reparented under the command before the command tries to finish.
        /// </summary>
        public void OnDeconstructionCommandFinished(PCDeconstructionCommand deconstructionCommand)
        {
            SetParent(deconstructionCommand);
            deconstructionCommand.TryToFinishDeconstructionCommand();
        }

        public void OnDeconstructionCommandDisposed(PCDeconstructionCommand demountCommand)
        {
            if (DeconstructionCommand == demountCommand)
            {
                DeconstructionCommand = null;
            }
        }

        public bool IsDuringDeconstruction()
        {
            return DeconstructionCommand != null;
        }
        
        public bool IsUsedAsAConnector()
        {
            return StructureInstance.CenterTile.RegionAvailabilityID == 0;
        }
        public bool IsRegionsConnector()
        {
            return LogisticRoad.IsRegionsConnector();
        }
        public bool IsWall()
        {
            return LogisticRoad.IsWall();
        }
        public bool IsBridge()
        {
            return LogisticRoad.IsBridge();
        }
        public bool IsPlatform()
        {
            return LogisticRoad.IsPlatform();
        }
        
        /// <summary>
        /// The guard stops repeated teardown. The road type's OnInstanceDisposed runs before the
        /// base disposal, and it refunds, unregisters and destroys this object.
        /// </summary>
        public override void OnDisposed()
        {
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }

            StateBridgeController?.UnbindEvents();
                
            PCTerrainGridTileVisibilityController.UnregisterVisibilityObserver(Defaults.Data.CitizenPerception, StructureInstance.GridCoords, this);
            
            EventRoadDisposed?.Invoke(this);
            LogisticRoad.OnInstanceDisposed(this);

            base.OnDisposed();
        }

        public bool IsVisibleStructure()
        {
            return false;
        }

        /// <summary>
        /// The wrapper lambda is not kept anywhere, so a listener added here cannot be removed
        /// later.
        /// </summary>
        public void AddOnDisposedListener(Action<IDisposableInstance> listener)
        {
            EventRoadDisposed += roadInstance => listener(roadInstance);
        }

        public string GetVisibleAssetName()
        {
            return LogisticRoad.GetVisibleAssetName();
        }

        public EVisibleObjectType GetVisibleObjectType()
        {
            return LogisticRoad.GetVisibleObjectType();
        }

        public int GetWidth()
        {
            return LogisticRoad.GetWidth();
        }

        public int GetLength()
        {
            return LogisticRoad.GetLength();
        }

        public Vector2Int GetSize()
        {
            return LogisticRoad.GetSize();
        }

        public string GetAssetID()
        {
            return LogisticRoad.GetAssetID();
        }

        public string GetName()
        {
            return LogisticRoad.GetName();
        }

        public string GetNameKey()
        {
            return LogisticRoad.GetNameKey();
        }

        public string GetDescription()
        {
            return LogisticRoad.GetDescription();
        }

        public Sprite GetIcon()
        {
            return LogisticRoad.GetIcon();
        }

        public GameObject GetPrefab()
        {
            return LogisticRoad.GetPrefab();
        }

        public Color GetPrimitiveColor()
        {
            return LogisticRoad.GetPrimitiveColor();
        }

        public bool PrefabUseLegacyWorldScale()
        {
            return LogisticRoad.PrefabUseLegacyWorldScale();
        }

        public bool IsOnWaterSurface()
        {
            return LogisticRoad.IsOnWaterSurface();
        }
        
        public List<PCTilesDefinitionsGroupInstance> TilesGroups => LogisticRoad.TilesGroups;
        
        public bool HaveTilesGroups()
        {
            return LogisticRoad.HaveTilesGroups();
        }

        public bool IsSingleTilesGroups()
        {
            return LogisticRoad.IsSingleTilesGroups();
        }

        public PCTilesDefinitionsGroupInstance GetFirstTilesGroup()
        {
            return LogisticRoad.GetFirstTilesGroup();
        }

        /// <summary>
        /// OnDisposed runs first, then the base disposal.
        /// </summary>
        public override void Dispose()
        {
            OnDisposed();
            base.Dispose();
        }

        public PCResourceSet GetDeconstructionProducts()
        {
            return LogisticRoad.DeconstructionProducts;
        }
        
        /// <summary>
        /// At the instance level, the structure, the road type and the instance itself are
        /// supplied; the construction cycle provider comes from the structure.
        /// </summary>
        public PCStructureInstance ProvideStructureInstance => StructureInstance;
        public PCBuildingInstance ProvideBuildingInstance => null;
        public PCBuilding ProvideBuilding => null;
        public PCLogisticRoad ProvideRoad => LogisticRoad;
        public PCLogisticRoadInstance ProvideRoadInstance => this;

        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider => ProvideStructureInstance.ProvideConstructionCycleProvider;
        
        public PCMovingBuildingInstance ProvideMovingBuildingInstance => null;
    }
}
