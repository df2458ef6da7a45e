/*
 * Holds one logistic point's cached paths to other points, indexed both by destination and by
 * straight cost. CalculatePath creates a non-serializable path, hooks its calculated and destroyed
 * events and stores it at once; when the path later reports completion it is stored again and the
 * point raises EventNonSerializedPathCalculated. When a destination gets a new path, the old one
 * is unhooked and replaced. The destination's destroyed event is hooked when the destination first
 * enters the cache, so its path is dropped when the destination goes away, and a destroyed path
 * likewise removes its own entry.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using DG.Tweening;
using Debug = UnityEngine.Debug;

namespace PC.Logistics
{
    public class PCPoint : VMSerializableScriptableObject
    {
        [JsonIgnoreSerialization]
        public class StraightPathComparer : IComparer<PCLogisticPath>
        {
            public int Compare(PCLogisticPath x, PCLogisticPath y)
            {
                // Routes of the same straight cost are told apart by their instance, so each stays a
                // key of its own, and a route still finds itself for removal.
                return (x.StraightCost, x.GetInstanceID()).CompareTo((y.StraightCost, y.GetInstanceID()));
            }
        }

        /// <summary>
        /// Serialized, unlike the two caches below, which start empty after a load.
        /// </summary>
        [SerializeField]
        ILogisticPoint self;
        [JsonIgnore]
        Dictionary<PCLogisticPoint, PCLogisticPath> _Costs = new();
        [JsonIgnore]
        SortedList<PCLogisticPath, PCLogisticPoint> _SortedStraightCost = new(new StraightPathComparer());

        public event Action<PCPoint> EventNonSerializedPathCalculated;

        public ILogisticPoint Self { get => self; private set => self = value; }
        public Dictionary<PCLogisticPoint, PCLogisticPath> Costs => _Costs;
        public IReadOnlyDictionary<PCLogisticPath, PCLogisticPoint> SortedStraightCost => _SortedStraightCost;

        public void Initialize(ILogisticPoint self)
        {
            Self = self;
        }

        public override void OnDestroy()
        {
            // Unhooking only runs when PCGameController allows it, but the caches are dropped
            // either way, and later calls that touch them throw NullReferenceException.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                foreach (var cost in _Costs)
                {
                    var logisticPoint = cost.Key;
                    var logisticPath = cost.Value;
                    if (logisticPoint)
                    {
                        UnbindLogisticPoint(logisticPoint);
                    }
                    if (logisticPath)
                    {
                        UnbindPath(logisticPath);
                    }
                }
            }
            _Costs = null;
            _SortedStraightCost = null;
            base.OnDestroy();
        }

        public PCLogisticPath CalculatePath(ILogisticPoint logisticPoint, bool calculate = true)
        {
            // Handlers are hooked before Initialize, so a Calculated event raised during
            // Initialize is already heard.
            var path = GenericFactory.Create<PCLogisticPath>();
            path.SetAsNonSerializable();
            BindPath(path);
            path.Initialize(self.LogisticPoint, logisticPoint.LogisticPoint, PCDataTilesTuple.EType.ShallowWater
                | PCDataTilesTuple.EType.AvailableGround, null, calculate);
            // Stored right away, before any calculation finishes, so Costs holds an entry for
            // every requested destination even when calculate is false.
            AddOrUpdatePath_Point(path, logisticPoint.LogisticPoint);
            return path;
        }

        void OnPathCalculated_Point(PCLogisticPath path)
        {
            var logisticPoint = path.GetDestination();
            AddOrUpdatePath_Point(path, logisticPoint);
            EventNonSerializedPathCalculated?.Invoke(this);
        }

        /// <summary>
        /// Keeps both caches in step: the path is re-inserted into the sorted list, and if the
        /// destination already had a different path, that old path leaves the sorted list and is
        /// unhooked.
        /// </summary>
        void AddOrUpdatePath_Point(PCLogisticPath path, PCLogisticPoint logisticPoint)
        {
            // SortedList.Add throws on a key the comparer finds equal, so a path already present
            // is removed first.
            if (_SortedStraightCost.ContainsKey(path))
            {
                _SortedStraightCost.Remove(path);
            }
            _SortedStraightCost.Add(path, logisticPoint);
            if (_Costs.ContainsKey(logisticPoint))
            {
                var lastPath = _Costs[logisticPoint];
                if (lastPath != path)
                {
                    _SortedStraightCost.Remove(lastPath);
                    UnbindPath(lastPath);
                    _Costs[logisticPoint] = path;
                    RebindPath(path);
                }
            }
            else
            {
                _Costs.Add(logisticPoint, path);
                RebindPath(path);
                // The destination's destroyed event is hooked only when it first enters Costs.
                RebindLogisticPoint(logisticPoint);
            }
        }
        void OnLogisticPointDestroyed_Point(PCLogisticPoint logisticPoint)
        {
            // Ignored outside play mode and after the application has quit.
            if (!Application.isPlaying || PCGameController.wasApplicationQuit) return;
            RemovePath(logisticPoint);
        }
        void OnPathDestroyed_Point(PCLogisticPath logisticPath)
        {
            // Removes the first entry holding this path; the break leaves the loop right after
            // RemovePath changes _Costs, before enumeration continues over the changed dictionary.
            // The path is then unhooked.
            foreach (var cost in _Costs)
            {
                var point = cost.Key;
                if (cost.Value == logisticPath)
                {
                    RemovePath(point);
                    break;
                }
            }
            UnbindPath(logisticPath);
        }

        public void RemovePath(ILogisticPoint logisticPoint)
        {
            RemovePath(logisticPoint.LogisticPoint);
        }
        /// <summary>
        /// An unknown destination does nothing; otherwise the path and the point are unhooked and
        /// the entry leaves both caches.
        /// </summary>
        public void RemovePath(PCLogisticPoint logisticPoint)
        {
            if (_Costs.TryGetValue(logisticPoint, out var path))
            {
                UnbindPath(path);
                UnbindLogisticPoint(logisticPoint);

                _SortedStraightCost.Remove(path);

                _Costs.Remove(logisticPoint);
            }
        }

        void RebindPath(PCLogisticPath path)
        {
            // Unbinding first leaves exactly one subscription per handler, even though
            // CalculatePath already bound the path; RebindLogisticPoint works the same way.
            UnbindPath(path);
            BindPath(path);
        }
        void BindPath(PCLogisticPath path)
        {
            path.Calculated += OnPathCalculated_Point;
            path.EventPathDestroyed += OnPathDestroyed_Point;
        }
        void UnbindPath(PCLogisticPath path)
        {
            path.Calculated -= OnPathCalculated_Point;
            path.EventPathDestroyed -= OnPathDestroyed_Point;
        }
        void RebindLogisticPoint(PCLogisticPoint logisticPoint)
        {
            UnbindLogisticPoint(logisticPoint);
            BindLogisticPoint(logisticPoint);
        }
        void BindLogisticPoint(PCLogisticPoint logisticPoint)
        {
            logisticPoint.EventNonSerializedLogisticPointDestroyed += OnLogisticPointDestroyed_Point;
        }
        void UnbindLogisticPoint(PCLogisticPoint logisticPoint)
        {
            logisticPoint.EventNonSerializedLogisticPointDestroyed -= OnLogisticPointDestroyed_Point;
        }
    }
}
