using System;
using UnityEngine;

namespace VM.Pathfinding
{
    /// <summary>
    /// A node of the search graph: up to eight neighbours with a cost multiplier each, a weight
    /// (the cost of entering it, set by IsAvailable) and per-thread data indexed by the search's
    /// slot.
    /// </summary>
    public abstract class VMAStarNode<TNode, TData> : IDisposable where TNode : VMAStarNode<TNode, TData>
    {
        private const int MaxNeighbors = 8;

        protected VMAStarNode(int threads)
        {
            ToIgnore = new bool[threads];
            Neighbors = new TNode[MaxNeighbors];
            NeighborsWeightMultipliers = new float[MaxNeighbors];
        }

        public abstract Vector3 Position { get; }

        /// <summary>
        /// The cost of entering this node, as the last IsAvailable call set it.
        /// </summary>
        public float Weight { get; set; } = 1f;

        /// <summary>
        /// Per search slot: the node is crossed freely, as part of the start or goal object.
        /// </summary>
        protected bool[] ToIgnore { get; private set; }

        public TNode[] Neighbors { get; private set; }

        public float[] NeighborsWeightMultipliers { get; private set; }

        public int NeighborsCount { get; private set; }

        /// <summary>
        /// Sets ToIgnore for the search slot before the search starts.
        /// </summary>
        public abstract void CheckForIgnore(TNode start, TNode goal, int thread, TData outputData);

        /// <summary>
        /// Whether the search may enter this node; sets Weight.
        /// </summary>
        public abstract bool IsAvailable(TNode start, TNode goal, int thread, TData outputData);

        /// <summary>
        /// Fills Neighbors once, through IncrementNeighbors.
        /// </summary>
        public abstract void SetNeighbors();

        protected void IncrementNeighbors()
        {
            NeighborsCount++;
        }

        public virtual void Dispose()
        {
            Array.Clear(Neighbors, 0, Neighbors.Length);
            NeighborsCount = 0;
        }
    }
}
