using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using VM.Pathfinding;

namespace PC.Logistics
{
    /// <summary>
    /// A tile position that logistic paths start from or lead to. Paths asked for with GetPath are
    /// shared: a later call with the same destination, terrain and modifiers gets the same path
    /// while it lives. The shared list is not saved, so after a load new paths are made.
    /// </summary>
    public abstract class PCAbstractLogisticPoint<LogisticPoint, LogisticPath, PathFindingData, AstarNode> : VMSerializableScriptableObject
        where LogisticPoint : PCAbstractLogisticPoint<LogisticPoint, LogisticPath, PathFindingData, AstarNode>
        where LogisticPath : VMSerializableScriptableObject, ILogisticPath<LogisticPoint, LogisticPath, PathFindingData, AstarNode>
        where PathFindingData : PCAbstractPathFindingData<AstarNode, PathFindingData>
        where AstarNode : VMAStarNode<AstarNode, PathFindingData>
    {
        [field: SerializeField]
        public Vector2Int TilePosIndex { get; private set; }

        [field: SerializeField]
        public event Action<LogisticPoint> EventLogisticPointDestroyed;

        public event Action<LogisticPoint> EventNonSerializedLogisticPointDestroyed;

        [NonSerialized]
        private List<(LogisticPath Path, LogisticPoint Destination, PCDataTilesTuple.EType AllowedTerrain, PCPathFindingDataModifiers Modifiers)> SharedPaths = new();

        public virtual void Initialize(Vector2Int tilePosIndex)
        {
            TilePosIndex = tilePosIndex;
        }

        /// <summary>
        /// Gives the shared path from this point to destination, creating and calculating it when
        /// none matches. Modifiers match when both are null, or when they compare equal with
        /// CompareModifierParams. The caller registers itself as a user of the path.
        /// </summary>
        public LogisticPath GetPath(LogisticPoint destination, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers)
        {
            SharedPaths ??= new();

            // Walking backwards lets entries whose path or destination is gone be dropped on the
            // way.
            for (int i = SharedPaths.Count - 1; i >= 0; i--)
            {
                var shared = SharedPaths[i];
                if (!IsAlive(shared.Path) || !IsAlive(shared.Destination))
                {
                    SharedPaths.RemoveAt(i);
                    continue;
                }

                if (shared.Destination == destination && shared.AllowedTerrain == allowedTerrain && AreSameModifiers(shared.Modifiers, modifiers))
                {
                    return shared.Path;
                }
            }

            LogisticPath path = GenericFactory.Create<LogisticPath>(this);
            path.Initialize(this as LogisticPoint, destination, allowedTerrain, modifiers);
            path.EventNonSerializedPathDestroyed += OnSharedPathDestroyed;
            SharedPaths.Add((path, destination, allowedTerrain, modifiers));
            return path;
        }

        private void OnSharedPathDestroyed(LogisticPath path)
        {
            SharedPaths?.RemoveAll(shared => ReferenceEquals(shared.Path, path));
        }

        private static bool AreSameModifiers(PCPathFindingDataModifiers shared, PCPathFindingDataModifiers requested)
        {
            if (ReferenceEquals(shared, null) || ReferenceEquals(requested, null))
            {
                return ReferenceEquals(shared, requested);
            }

            return requested.CompareModifierParams(shared);
        }

        private static bool IsAlive(UnityEngine.Object obj)
        {
            return obj;
        }

        /// <summary>
        /// Listeners hear of the destruction first; then the shared paths are let go (they stay
        /// alive for their users) and the listeners are dropped.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                EventLogisticPointDestroyed?.Invoke(this as LogisticPoint);
                EventNonSerializedLogisticPointDestroyed?.Invoke(this as LogisticPoint);
            }

            if (SharedPaths != null)
            {
                foreach (var shared in SharedPaths)
                {
                    if (IsAlive(shared.Path))
                    {
                        shared.Path.EventNonSerializedPathDestroyed -= OnSharedPathDestroyed;
                    }
                }

                SharedPaths.Clear();
            }

            EventLogisticPointDestroyed = null;
            EventNonSerializedLogisticPointDestroyed = null;

            base.OnDestroy();
        }
    }
}
