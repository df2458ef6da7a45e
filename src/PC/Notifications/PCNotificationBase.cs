/*
 * Generic base for notification assets that are built through chained calls, each setter returning
 * the derived type T. A notification holds text resolved from a localization key, an icon, a type
 * and a priority. Source data goes either into the notification's own SourceData, created on first
 * read, or into a stackable entity passed as toEntity. Once stackable, it keeps an ordered list of
 * child entities and raises EventNotificationStackValueChanged with the new count.
 * CallGoToLocationAction walks those entities backwards across successive calls. After
 * deserialization it waits for the game-loaded event, then moves itself from under the manager to
 * under the manager's state.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.TerrainGrid;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Notifications
{
    /// <summary>
    /// T = Inherited Class
    /// <br/>This class has to be separeted from the PCNotificationManager because not every notification sets here are compatible with the system (like Log which can be stacked together)
    /// </summary>
    public abstract class PCNotificationBase<T> : VMSerializableScriptableObject where T : PCNotificationBase<T>
    {
        /// <summary>
        /// Read-only view of the same list that the stacking methods change, so it always reflects
        /// the current stack.
        /// </summary>
        public IReadOnlyList<PCNotificationStackableEntity> StackableEntities => _StackableEntities;
        public int StackedEntitiesCount => _StackableEntities.Count;
        [field: SerializeField]
        public string Text { get; protected set; }
        [field: SerializeField]
        [field: JsonIgnore]
        public Sprite Icon { get; protected set; }
        /// <summary>
        /// Creates the source data on first read, so any read, even by a caller that only inspects
        /// it, makes HaveSourceData true from then on.
        /// </summary>
        public PCNotificationSourceData SourceData
        {
            get
            {
                if (_SourceData == null)
                    _SourceData = GenericFactory.Create<PCNotificationSourceData>(this);

                return _SourceData;
            }
        }
        /// <summary>
        /// Tests the backing field directly, so unlike reading SourceData it never creates the
        /// source data.
        /// </summary>
        public bool HaveSourceData => _SourceData != null;
        [field: SerializeField]
        public ENotificationType NotificationType { get; protected set; }
        [field: SerializeField]
        public ENotificationPriorityLevel NotificationPriorityLevel { get; protected set; }
        [field: SerializeField]
        public bool IsStackable { get; protected set; }
        /// <summary>
        /// Raised with the stack count after every AddStackEntity; on removal it is raised only
        /// when at least one entity remains.
        /// </summary>
        [field: SerializeField]
        public event Action<int> EventNotificationStackValueChanged;


        /// <summary>
        /// Insertion order matters: AddStackEntity appends, and CallGoToLocationAction indexes this
        /// list, starting from the last element.
        /// </summary>
        [SerializeField] protected List<PCNotificationStackableEntity> _StackableEntities = new List<PCNotificationStackableEntity>();

        [SerializeField] private PCNotificationSourceData _SourceData;

        /// <summary>
        /// Excluded from JSON, so after loading it stays null until RebuildGoToLocationAction runs
        /// again without a target entity.
        /// </summary>
        [JsonIgnore]
        private Action _RuntimeGoToLocationAction;
        /// <summary>
        /// Index of the stacked entity whose go-to action ran last; at 0, the first call wraps to
        /// the last entity.
        /// </summary>
        [SerializeField] protected int LastGoToActionIndexCalled = 0;


        /// <summary>
        /// Compared with Parent in FixParent to decide whether to re-home the notification after a
        /// load.
        /// </summary>
        [Inject]
        protected PCNotificationManager NotificationManager;

        [Inject]
        private IGameManager GameManager;


        #region VMTree

        #region Creation

        #region Init
        /// <summary>
        /// Sets text, icon and type only; priority, stackability and source data keep their current
        /// values.
        /// </summary>
        public void Initialize(string lockKey, Sprite icon, ENotificationType notificationType, Dictionary<string, string> parameters = null)
        {
            SetText(lockKey, parameters);

            SetIcon(icon);

            NotificationType = notificationType;
        }
        #endregion

        #region Common
        /// <summary>
        /// The cast to T holds because the constraint makes each concrete class pass itself as T,
        /// as PCNotificationLog does.
        /// </summary>
        public T SetIcon(Sprite icon)
        {
            Icon = icon;

            return (T)this;
        }

        public T SetText(string text)
        {
            Text = text;

            return (T)this;
        }

        /// <summary>
        /// The key is translated through TryGetLogHeaderByID, with parameters passed to the
        /// localization extension.
        /// </summary>
        public T SetText(string lockKey, Dictionary<string, string> parameters = null)
        {

            Text = TryGetLogHeaderByID(lockKey, parameters);

            return (T)this;
        }

        /// <summary>
        /// The three priority setters overwrite one another, so the last call in a chain wins.
        /// </summary>
        public T AsLow()
        {
            NotificationPriorityLevel = ENotificationPriorityLevel.Low;

            return (T)this;
        }
        public T AsAlarming()
        {
            NotificationPriorityLevel = ENotificationPriorityLevel.Alarming;

            return (T)this;
        }
        public T AsCritical()
        {
            NotificationPriorityLevel = ENotificationPriorityLevel.Critical;

            return (T)this;
        }


        /// <summary>
        /// When toEntity tests true, only that entity's source data changes; otherwise the
        /// notification's own SourceData is created if needed and filled. With setDefaultGoToAction
        /// the go-to action is rebuilt for the same target using the current NotificationType, so
        /// the type must be set before this call.
        /// </summary>
        public T SetSource(PCCitizenStatusCategoryAsset statusCategory, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            if (toEntity)
                toEntity.SourceData.StatusCategory = statusCategory;
            else
                SourceData.StatusCategory = statusCategory;



            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }


        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(PCTerrainGridTile gridTile, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            // Same split as the status-category overload: the entity's source when toEntity is
            // given, else this notification's own.
            if (toEntity)
                toEntity.SourceData.GridTile = gridTile;
            else
                SourceData.GridTile = gridTile;



            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }
        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(PCStructureInstance structureInstance, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            // Structure variant; the go-to action, if requested, is rebuilt from the source data
            // as it stands after this assignment.
            if (toEntity)
                toEntity.SourceData.StructureInstance = structureInstance;
            else
                SourceData.StructureInstance = structureInstance;

            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }


        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(PCCitizenTribe tribe, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {

            // Tribe variant of the same pattern.
            if (toEntity)
                toEntity.SourceData.Tribe = tribe;
            else
                SourceData.Tribe = tribe;



            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }

        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(PCCitizenTribeRelation relation, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            if (toEntity)
                toEntity.SourceData.Relation = relation;
            else
                SourceData.Relation = relation;



            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }

        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(PCCluster cluster, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            // Cluster variant of the same pattern.
            if (toEntity)
                toEntity.SourceData.Cluster = cluster;
            else
                SourceData.Cluster = cluster;



            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }

        /// <summary>
        /// Get The source and send a message when clicked
        /// <br/>(Or present one is the source is empty)
        /// </summary>
        public T SetSource(object source, PCNotificationStackableEntity toEntity = null, bool setDefaultGoToAction = false)
        {
            // Untyped variant: SourceData.SetSource decides which field the object fills.
            if (toEntity)
                toEntity.SourceData.SetSource(source);
            else
                SourceData.SetSource(source);

            if (setDefaultGoToAction)
                RebuildGoToLocationAction(toEntity);

            return (T)this;
        }


        /// <summary>
        /// Stores a number on the chosen source data; it does not touch the go-to action.
        /// </summary>
        public T SetIntValue(int intValue, PCNotificationStackableEntity toEntity = null)
        {
            if (toEntity)
                toEntity.SourceData.IntValue = intValue;
            else
                SourceData.IntValue = intValue;

            return (T)this;
        }

        #endregion

        #region Stacking
        /// <summary>
        /// Marks the notification stackable, replaces the notification-wide text rather than any
        /// entity's text, then appends a new entity.
        /// </summary>
        public T Stack(out PCNotificationStackableEntity entity, string lockKey, Dictionary<string, string> parameters = null)
        {
            if (!IsStackable)
                IsStackable = true;


            SetText(lockKey, parameters);



            Stack(out entity);

            return (T)this;
        }

        /// <summary>
        /// Goes through the virtual AddStackEntity, so subclass hooks such as the log's display
        /// timer reset also run.
        /// </summary>
        public T Stack(out PCNotificationStackableEntity entity)
        {
            AddStackEntity(out var createdEntity);
            entity = createdEntity;

            return (T)this;
        }

        /// <summary>
        /// You have to count access created stackable entities as empty created when you have just ONE non UNIQUE notification
        /// </summary>
        protected virtual void AddStackEntity(out PCNotificationStackableEntity entity)
        {
            if (!IsStackable)
                IsStackable = true;

            // New entities are created through the factory with this notification as argument and
            // appended, so the newest entity is always last.
            entity = GenericFactory.Create<PCNotificationStackableEntity>(this);
            _StackableEntities.Add(entity);

            EventNotificationStackValueChanged?.Invoke(_StackableEntities.Count);
        }

   
        /// <summary>
        /// With an entity, the entity rebuilds and keeps its own action; otherwise the returned
        /// action is kept here and used only while the notification is not stackable.
        /// </summary>
        protected void RebuildGoToLocationAction(PCNotificationStackableEntity toEntity = null)
        {
            if (toEntity)
                toEntity.RebuildGoToLocationAction(NotificationType);
            else
                _RuntimeGoToLocationAction = SourceData.RebuildGoToLocationAction(NotificationType);
        }



        /// <summary>
        /// Adds an existing entity and reparents it to this notification; a duplicate is ignored.
        /// Unlike AddStackEntity it raises no count event and skips the virtual hook.
        /// </summary>
        public T Stack(PCNotificationStackableEntity entity)
        {
            if (!IsStackable)
                IsStackable = true;


            if (!_StackableEntities.Contains(entity))
            {
                entity.SetParent(this);
                _StackableEntities.Add(entity);
            }

            return (T)this;
        }



        public T UnstackEntity(PCNotificationStackableEntity entity)
        {
            RemoveStackEntity(entity);

            return (T)this;
        }

        /// <summary>
        /// Updates the text before removal, so listeners reacting to the removal already see the
        /// new text.
        /// </summary>
        public T UnstackEntity(PCNotificationStackableEntity entity, string lockKey, Dictionary<string, string> parameters = null)
        {
            SetText(lockKey, parameters);


            UnstackEntity(entity);

            return (T)this;
        }

        /// <summary>
        /// Does nothing when the notification is not stackable or the entity tests false; removing
        /// an entity that is not in the list changes nothing. Emptying the list raises no count
        /// event.
        /// </summary>
        protected virtual void RemoveStackEntity(PCNotificationStackableEntity entity)
        {
            if (!IsStackable || !entity)
                return;

            if (_StackableEntities.Contains(entity))
                _StackableEntities.Remove(entity);

            if (_StackableEntities.Count > 0)
                EventNotificationStackValueChanged?.Invoke(_StackableEntities.Count);
        }


        #endregion

        #endregion

        /// <summary>
        /// When we call a GoTo, we call the last GoTo if we use this class as a stack we have a problem : if we sort the notification, that we cycle the GoTo via this function we will cycle over the same object
        /// The solution is to save the last index used and call index - 1;
        /// </summary>
        public void CallGoToLocationAction()
        {
            // Not stackable: only the single action built by RebuildGoToLocationAction runs, if
            // one exists.
            if (!IsStackable)
            {
                _RuntimeGoToLocationAction?.Invoke();
                return;
            }


            //Last index check
            int upperLimit = _StackableEntities.Count - 1;

            // Each call steps one entity back and wraps to the last one when out of range. With 3
            // entities and LastGoToActionIndexCalled 0: index -1 becomes 2, then later calls give
            // 1, 0, then wrap to 2. If the list has shrunk, a stale index also falls back to the
            // last entity.
            int indexToCall = LastGoToActionIndexCalled - 1;

            //Validation
            if (indexToCall < 0 || indexToCall > upperLimit)
                indexToCall = upperLimit;


            // With an empty list upperLimit is -1, so nothing runs and the stored index is
            // unchanged.
            if (indexToCall >= 0)
            {
                StackableEntities[indexToCall].GoToLocation();

                LastGoToActionIndexCalled = indexToCall;
            }
        }


        /// <summary>
        /// Kept as a public entry point; it only delegates to the private translation helper.
        /// </summary>
        public string TryGetLogHeaderByID(string id, Dictionary<string, string> parameters = null)
        {
            return GetTranslationFromID(id, parameters);
        }



        #region Needs Update
        private string GetTranslationFromID(string id, Dictionary<string, string> parameters = null)
        {

            return id.GetTranslationFromId(parameters);
        }
        #endregion

        #endregion


        /// <summary>
        /// Unsubscribes only when PCGameController.CanExecuteOnDestroyMethod allows it; the base
        /// OnDestroy runs either way.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                GameManager.EventGameLoaded -= OnGameLoaded;
            }

            base.OnDestroy();
        }

        #region DeSerialization
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Locks on the shared GameManager instance, so subscriptions from notifications that
            // deserialize at the same time take turns.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }


        private void OnGameLoaded()
        {
            // Unsubscribes first so each deserialization leads to a single re-parenting pass.
            GameManager.EventGameLoaded -= OnGameLoaded;


            FixParent();
        }

        private void FixParent()
        {
            // A notification that loaded directly under the manager is moved under the manager's
            // state object; any other parent is left as it is.
            if (Parent == NotificationManager)
            {
                SetParent(NotificationManager.GetState());
            }
        }
        #endregion
    }
}
