/*
 * Turns a notification log into an actionable task and reports, through EventTaskSolved, when that
 * task is solved. A non-stackable task is solved when a caller's check passes on its own source
 * data. A stackable task holds entities that are unstacked one by one, and it is solved once none
 * remain. After deserialization the task waits for the game-loaded event, then drops null
 * entities, removes itself if nothing is left, and rebuilds its go-to actions and icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PC.Citizens.Needs;
using PC.TerrainGrid;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;

namespace PC.Notifications
{
    public class PCNotificationTask : PCNotificationBase<PCNotificationTask>
    {
        [Inject]
        private readonly IGameManager GameManager = null;

        [Inject]
        private readonly PCTerrainGridManager TerrainManager = null;

        [Inject]
        private readonly PCCitizenNeedsDataManager NeedsDataManager = null;

        [Inject]
        private readonly PCDefaults Defaults = null;

        /// <summary>
        /// Raised with this task once it counts as solved; the load handler clears all subscribers
        /// when it discards an empty task.
        /// </summary>
        [field: SerializeField]
        public event Action<PCNotificationTask> EventTaskSolved;

        /// <summary>
        /// Does nothing when the log tests false. Entities are appended to the existing list rather
        /// than replacing it, and each one is reparented to this task.
        /// </summary>
        public void CreateFromLog( PCNotificationLog log )
        {
            if( !log )
                return;

            NotificationType = log.NotificationType;
            NotificationPriorityLevel = log.NotificationPriorityLevel;
            IsStackable = log.IsStackable;


            SetText( log.Text );
            // This must come after NotificationType is copied, because the icon is looked up from
            // that type.
            SetIcon( GetIconByTaskType( NotificationType ) );

            if( !log.IsStackable )
                return;

            foreach( PCNotificationStackableEntity stackableEntityAssets in log.StackableEntities )
            {
                stackableEntityAssets.SetParent( this );
                _StackableEntities.Add( stackableEntityAssets );
            }
        }

        public void TrySolve( TaskSolveCheck solveCheck, Action onUnstackEnd = null )
        {
            if( IsStackable )
            {
                bool bStackableSolved = false;
                // Iterating over a copy lets UnstackEntity change the entity collection without
                // breaking the enumeration.
                foreach( var stackableEntity in new List<PCNotificationStackableEntity>( StackableEntities ).Where( entity => solveCheck( entity.SourceData ) ) )
                {
                    UnstackEntity( stackableEntity );
                    bStackableSolved = true;
                }

                // The callback runs only when at least one entity matched and was unstacked.
                if( bStackableSolved && onUnstackEnd != null )
                    onUnstackEnd();
            }

            // && binds tighter than ||. A stackable task is solved when no entities remain, even
            // if none matched this call. A non-stackable task is solved when the check passes on
            // its own SourceData.
            if( IsStackable && StackableEntities.IsNullOrEmpty() || !IsStackable && solveCheck( SourceData ) )
            {
                EventTaskSolved?.Invoke( this );
            }
        }

        /// <summary>
        /// A null solveCheck unstacks the entity unconditionally. A non-stackable task or an entity
        /// that tests false is ignored. If entities remain and lockKey is non-empty, the text is
        /// refreshed with parameters.
        /// </summary>
        public void TrySolve( PCNotificationStackableEntity stackableEntity, TaskSolveCheck solveCheck = null, string lockKey = null,
                              Dictionary<string, string> parameters = null )
        {
            if( this.IsStackable && stackableEntity )
            {
                if( solveCheck == null || solveCheck( stackableEntity.SourceData ) )
                {
                    UnstackEntity( stackableEntity );
                    if( this.StackableEntities.IsNullOrEmpty() )
                    {
                        EventTaskSolved?.Invoke( this );
                    }
                    else if( lockKey.IsNullOrEmpty() == false )
                    {
                        SetText( lockKey, parameters );
                    }
                }
            }
        }

        /// <summary>
        /// orderFunc gets a copy and its result becomes the backing list, but only when there are
        /// at least two entities. Returns this so calls can be chained.
        /// </summary>
        public PCNotificationTask ReorderEntities( Func<List<PCNotificationStackableEntity>, List<PCNotificationStackableEntity>> orderFunc )
        {
            var list = StackableEntities.ToList();
            if( list.Count > 1 )
            {
                _StackableEntities = orderFunc( list );
            }

            return this;
        }

        protected override void HandleDeserialization( StreamingContext context )
        {
            base.HandleDeserialization( context );
            // The restoring work is deferred to OnGameLoaded, which runs once the game has
            // finished loading.
            lock( this.GameManager )
            {
                this.GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        private void OnGameLoaded()
        {
            // Unsubscribing first means each deserialization triggers this handler only once.
            this.GameManager.EventGameLoaded -= OnGameLoaded;

            if( IsStackable )
            {
                // Null entries are removed and logged so the steps below never touch a null
                // entity.
                if( _StackableEntities.Any( entity => entity == null ) )
                {
                    _StackableEntities.RemoveAll( entity => entity == null );
                    Debug.LogError( $"{ToString()}" + $"OnGameLoaded: Notification Task of type {NotificationType} had null entities!" );
                }
                    

                // A stackable task with nothing left is discarded instead of restored, and its
                // subscribers are cleared first.
                if( _StackableEntities.IsNullOrEmpty() )
                {
                    this.EventTaskSolved = null;
                    NotificationManager.RemoveTask( this );
                    return;
                }

                this.StackableEntities.ForEach( entity =>
                {
                    entity.RebuildGoToLocationAction( NotificationType );
                } );
            }
            else
            {
                RebuildGoToLocationAction();
            }

            // The icon is recomputed from the type instead of being kept from saved data.
            Icon = GetIconByTaskType( NotificationType );
        }

        /// <summary>
        /// Several warning types share the critical-warning icon. StatusCategoryDemand uses its
        /// source data's status category icon, or null without source data or a category. Unlisted
        /// types get null.
        /// </summary>
        public Sprite GetIconByTaskType( ENotificationType type )
        {
            switch( type )
            {
                case ENotificationType.OverworkedMagazines:
                    return NeedsDataManager.StatusCategoriesAssetSet.OverworkedCategory.GetIcon;
                case ENotificationType.IdleScavengerCamp:
                    return TerrainManager.ResourceGatheringWorkforceIcon;
                case ENotificationType.IdleBuilding:
                case ENotificationType.StorageLimit:
                case ENotificationType.StorageLimitAlmostReached:
                case ENotificationType.RangeProductionEmpty:
                case ENotificationType.RangeProductionAlmostEmpty:
                    return Defaults.CommonVisualDefinition.CriticalWarningIcon;
                case ENotificationType.TribeReadyToUpgrade:
                    return Defaults.CommonVisualDefinition.UpgradeIcon;
                case ENotificationType.UnrestCrisis:
                    return Defaults.CommonVisualDefinition.UnrestIcon;
                case ENotificationType.StatusCategoryDemand:
                    var statusCategory =  HaveSourceData? SourceData.StatusCategory : null;
                    return statusCategory ? statusCategory.GetIcon: null;
                case ENotificationType.RelationsCrisis:
                    return Defaults.CommonVisualDefinition.RelationIcon;
                default:
                    return null;
            }
        }


        /// <summary>
        /// Returns true when the given source data counts as solved; used by both TrySolve
        /// overloads.
        /// </summary>
        [JsonIgnoreSerialization]
        public delegate bool TaskSolveCheck( PCNotificationSourceData sourceData );
    }
}
