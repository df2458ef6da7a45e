/*
 * Generic path contract that ties a point type, path type, pathfinding data type and A* node type
 * together through mutually recursive constraints. Point, path, data and node classes must
 * therefore all be declared with the same four type arguments. A path is initialized between a
 * source and a destination on allowed terrain with modifiers. By default it is calculated right
 * away and at high priority. Listeners are notified when it is calculated, recalculating, or
 * destroyed, with a separate event for non-serialized paths.
 */
using System;
using IXRANEX;
using VM.Pathfinding;

namespace PC.Logistics
{
    public interface ILogisticPath<LogisticPoint, LogisticPath, PathFindingData, AstarNode> where LogisticPoint : PCAbstractLogisticPoint<LogisticPoint, LogisticPath, PathFindingData, AstarNode>
        where LogisticPath : VMSerializableScriptableObject, ILogisticPath<LogisticPoint, LogisticPath, PathFindingData, AstarNode>
        where PathFindingData : PCAbstractPathFindingData<AstarNode, PathFindingData>
        where AstarNode : VMAStarNode<AstarNode, PathFindingData>
    {
        event Action<LogisticPath> EventPathDestroyed;
        event Action<LogisticPath> EventNonSerializedPathDestroyed;
        
        int GetLogisticValue();
        LogisticPoint GetSource();
        LogisticPoint GetDestination();
        bool Exists();
        bool IsCalculated();
        bool ExistPathFindingData { get; }
        PathFindingData GetPathFindingData { get; }
        int GetRegisteredUsersCount { get; }
        void Initialize(LogisticPoint source, LogisticPoint destination, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool calculate = true, bool isHighPriority = true);
        void NotifyOnCalculated(Action<LogisticPath> listener);
        void Calculate(Action<LogisticPath> onCalculated);
        void NotifyOnRecalculating(Action<LogisticPath> onPathRecalculating);
        void Release(Action<LogisticPath> onPathRecalculating);
        void OnDestroy();
    }
}
