using System.Collections.Generic;

namespace VM.Pathfinding
{
    /// <summary>
    /// A path request as the A* search reads and fills it.
    /// </summary>
    public interface VMIPathFindingOutput<TNode, TData>
    {
        /// <summary>
        /// The nodes of the path from start to goal, or null when there is none.
        /// </summary>
        List<TNode> AStarNodes { get; set; }

        /// <summary>
        /// Cumulative costs along the path: 0 at the start, then two entries for each step, the
        /// first at half the step and the second on arriving at its node.
        /// </summary>
        List<float> PathCosts { get; set; }

        /// <summary>
        /// The cost of the whole path times FinalCostMultiplier.
        /// </summary>
        float PathValue { get; set; }

        float FinalCostMultiplier { get; set; }

        /// <summary>
        /// The slot of the nodes' per-thread data that the search uses.
        /// </summary>
        int ThreadUsedToCalculate { get; set; }

        bool IsHighPriority { get; }

        bool WasDestroyed { get; set; }

        void SetState(EPathState pathState);

        EPathState GetState();
    }
}
