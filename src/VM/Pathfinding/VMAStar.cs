/*
 * Runs cheapest-path searches over a node graph and writes each result into the request's output
 * data. A request goes through FindAPathWithThread into a queue that DequeueSearches drains,
 * handing each live request one free slot and a thread-pool work item; when the work item ends,
 * the slot goes back to the stack. Searches queued this way wait until DequeueSearches is called.
 * FindAPath skips the queue and uses a slot that the pool slots never get. RunningSearches is
 * static, so it is shared by every instance with the same node and data types, and it lets
 * WaitForRunningSearches block until all of their pool searches have ended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace VM.Pathfinding
{
    /// <summary>
    /// Finds the cheapest path between two nodes. The cost of a step is the neighbour's cost
    /// multiplier times the Weight that the neighbour's IsAvailable sets; unavailable nodes are
    /// not entered. Searches queued with FindAPathWithThread run on pool threads, each in its own
    /// slot of the nodes' per-thread data; FindAPath runs at once on the calling thread in a slot
    /// of its own.
    /// </summary>
    public class VMAStar<TNode, TData>
        where TNode : VMAStarNode<TNode, TData>
        where TData : class, VMIPathFindingOutput<TNode, TData>
    {
        public static bool DEBUG_MODE = false;

        /// <summary>
        /// A queued request, copied whole into the pool work item that runs it.
        /// </summary>
        private readonly struct Search
        {
            public readonly TNode Start;
            public readonly TNode Goal;
            public readonly TData OutputData;

            public Search(TNode start, TNode goal, TData outputData)
            {
                Start = start;
                Goal = goal;
                OutputData = outputData;
            }
        }

        /// <summary>
        /// Raised before a work item is queued and lowered in that item's finally block, so it
        /// never reads 0 while a handed-off search is pending or running.
        /// </summary>
        private static int RunningSearches;

        /// <summary>
        /// High-priority requests sit at the front in arrival order, followed by normal requests in
        /// arrival order; guarded by locking the list itself.
        /// </summary>
        private readonly LinkedList<Search> SearchesQueue = new LinkedList<Search>();
        /// <summary>
        /// Pool slot indexes that no running search holds.
        /// </summary>
        private readonly Stack<int> FreeThreadSlots = new Stack<int>();
        /// <summary>
        /// One past the highest pool slot, so FindAPath never shares a node's per-thread data with
        /// a pool search.
        /// </summary>
        private readonly int SynchronousSlot;
        /// <summary>
        /// Makes concurrent FindAPath calls take turns, since they all use the one synchronous
        /// slot.
        /// </summary>
        private readonly object SynchronousLock = new object();

        public VMAStar(int threadsToUse)
        {
            // For example, 3 pushes slots 2, 1, 0, so 0 is popped first; the synchronous slot is 3
            // and ThreadsToUse is 4. Zero or a negative count gives one pool slot.
            threadsToUse = Math.Max(1, threadsToUse);
            for (int slot = threadsToUse - 1; slot >= 0; slot--)
            {
                FreeThreadSlots.Push(slot);
            }

            SynchronousSlot = threadsToUse;
            ThreadsToUse = threadsToUse + 1;
        }

        /// <summary>
        /// How many per-thread slots the nodes need.
        /// </summary>
        public int ThreadsToUse { get; }

        /// <summary>
        /// Searches at once on the calling thread; returns the path, or null when there is none.
        /// </summary>
        public List<TNode> FindAPath(TNode start, TNode goal, TData outputData)
        {
            lock (SynchronousLock)
            {
                return Calculate(start, goal, outputData, SynchronousSlot);
            }
        }

        /// <summary>
        /// Queues a search; high-priority requests go before the others. DequeueSearches starts
        /// it when a thread is free.
        /// </summary>
        public void FindAPathWithThread(TNode start, TNode goal, TData outputData)
        {
            lock (SearchesQueue)
            {
                Search search = new Search(start, goal, outputData);
                // For example, with H1, H2, N1 queued, a new high-priority H3 stops at N1 and goes
                // before it, giving H1, H2, H3, N1. With no normal request queued it goes last.
                if (outputData.IsHighPriority)
                {
                    LinkedListNode<Search> node = SearchesQueue.First;
                    while (node != null && node.Value.OutputData.IsHighPriority)
                    {
                        node = node.Next;
                    }

                    if (node == null)
                    {
                        SearchesQueue.AddLast(search);
                    }
                    else
                    {
                        SearchesQueue.AddBefore(node, search);
                    }
                }
                else
                {
                    SearchesQueue.AddLast(search);
                }
            }
        }

        /// <summary>
        /// Starts queued searches while threads are free.
        /// </summary>
        public void DequeueSearches()
        {
            // A free slot is checked before anything is dequeued, so a request never leaves the
            // queue while no slot is free.
            while (IsAnyThreadAvailable())
            {
                Search search;
                lock (SearchesQueue)
                {
                    if (SearchesQueue.Count == 0)
                    {
                        return;
                    }

                    search = SearchesQueue.First.Value;
                    SearchesQueue.RemoveFirst();
                }

                // Destroyed requests are dropped without taking a slot.
                if (search.OutputData.WasDestroyed || search.OutputData.GetState() == EPathState.Destroyed)
                {
                    continue;
                }

                int slot;
                lock (FreeThreadSlots)
                {
                    slot = FreeThreadSlots.Pop();
                }

                // Counted before queuing, so WaitForRunningSearches cannot see zero while the work
                // item waits for a pool thread.
                Interlocked.Increment(ref RunningSearches);
                // search and slot are declared inside the loop, so each work item captures its own
                // copies.
                ThreadPool.QueueUserWorkItem(state => RunSearch(search, slot));
            }
        }

        /// <summary>
        /// Waits until the searches handed to pool threads have ended.
        /// </summary>
        public static void WaitForRunningSearches()
        {
            // Requests still in the queue are not waited for.
            SpinWait.SpinUntil(() => Volatile.Read(ref RunningSearches) == 0);
        }

        public void ClearSearchesQueue()
        {
            lock (SearchesQueue)
            {
                // Only unstarted requests are dropped; searches already on pool threads go on and
                // still write their results.
                SearchesQueue.Clear();
            }
        }

        protected virtual bool IsAnyThreadAvailable()
        {
            lock (FreeThreadSlots)
            {
                return FreeThreadSlots.Count > 0;
            }
        }

        protected virtual bool CanStartPathFinding(TNode start, TNode goal, TData outputData)
        {
            return start != null && goal != null && outputData != null;
        }

        protected virtual bool IsNeighborAvailableForNode(TNode node, TNode neighbor, TData outputData)
        {
            return true;
        }

        protected virtual void OnStartPathFinding(TNode start, TNode goal, TData outputData)
        {
        }

        protected virtual void OnBeginCalculatePathFinding(TData outputData)
        {
            // An override that skips this base call leaves the state as it was.
            outputData.SetState(EPathState.CALCULATING);
        }

        protected virtual void OnFinishCalculatePathFinding(TData outputData)
        {
        }

        /// <summary>
        /// An exception is logged and marks the request NotValid. Either way, the finally block
        /// returns the slot and lowers the counter, so a failing search never holds a slot.
        /// </summary>
        private void RunSearch(Search search, int slot)
        {
            try
            {
                Calculate(search.Start, search.Goal, search.OutputData, slot);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                search.OutputData.SetState(EPathState.NotValid);
            }
            finally
            {
                lock (FreeThreadSlots)
                {
                    FreeThreadSlots.Push(slot);
                }
                Interlocked.Decrement(ref RunningSearches);
            }
        }

        private List<TNode> Calculate(TNode start, TNode goal, TData outputData, int slot)
        {
            // Set before the precondition check, so even a request that cannot start records the
            // slot it was given.
            outputData.ThreadUsedToCalculate = slot;
            if (!CanStartPathFinding(start, goal, outputData))
            {
                // Gives the output a null path and the NotValid state.
                SetResult(outputData, null, null, 0f);
                return null;
            }

            OnStartPathFinding(start, goal, outputData);
            start.CheckForIgnore(start, goal, slot, outputData);
            goal.CheckForIgnore(start, goal, slot, outputData);
            OnBeginCalculatePathFinding(outputData);

            List<TNode> path = SearchPath(start, goal, outputData, slot, out List<float> stepCosts);
            List<float> pathCosts = null;
            float totalCost = 0f;
            if (path != null)
            {
                // Holds the running cost at each node and at the midpoint of each step. For
                // example, step costs 2 and 4 on path A, B, C give 0, 1, 2, 4, 6, which is 2 × 3 −
                // 1 = 5 entries, and a total of 6.
                pathCosts = new List<float>(path.Count * 2 - 1) { 0f };
                foreach (float stepCost in stepCosts)
                {
                    pathCosts.Add(totalCost + stepCost * 0.5f);
                    totalCost += stepCost;
                    pathCosts.Add(totalCost);
                }
            }

            OnFinishCalculatePathFinding(outputData);
            // Only PathValue is scaled by FinalCostMultiplier; PathCosts stays unscaled.
            SetResult(outputData, path, pathCosts, totalCost * outputData.FinalCostMultiplier);
            return path;
        }

        private static void SetResult(TData outputData, List<TNode> path, List<float> pathCosts, float pathValue)
        {
            // A destroyed request keeps whatever it had, and its state is not overwritten.
            if (outputData.WasDestroyed || outputData.GetState() == EPathState.Destroyed)
            {
                return;
            }

            // The state is set last, so whoever waits for it sees the path already filled in.
            outputData.AStarNodes = path;
            outputData.PathCosts = pathCosts;
            outputData.PathValue = pathValue;
            outputData.SetState(path != null ? EPathState.Ready : EPathState.NotValid);
        }

        /// <summary>
        /// Uniform-cost search (weights may be 0, so no distance estimate is safe); among equal
        /// costs the node nearer to the goal goes first.
        /// </summary>
        private List<TNode> SearchPath(TNode start, TNode goal, TData outputData, int slot, out List<float> stepCosts)
        {
            stepCosts = null;
            // The path is just start, with no steps; Calculate then gives costs of [0] and a total
            // of 0.
            if (start == goal)
            {
                stepCosts = new List<float>();
                return new List<TNode> { start };
            }

            Vector3 goalPosition = goal.Position;
            // costs is the cheapest cost found so far to each node, cameFrom holds the node and
            // step cost it was reached by, and closed holds the settled nodes.
            Dictionary<TNode, float> costs = new Dictionary<TNode, float> { { start, 0f } };
            Dictionary<TNode, (TNode previous, float stepCost)> cameFrom = new Dictionary<TNode, (TNode, float)>();
            HashSet<TNode> closed = new HashSet<TNode>();
            PriorityQueue<TNode, (float cost, float distance)> open = new PriorityQueue<TNode, (float, float)>(Comparer<(float cost, float distance)>.Create(
                (a, b) => a.cost != b.cost ? a.cost.CompareTo(b.cost) : a.distance.CompareTo(b.distance)));
            open.Enqueue(start, (0f, Vector3.Distance(start.Position, goalPosition)));

            while (open.TryDequeue(out TNode node, out (float cost, float distance) priority))
            {
                // A node can be queued more than once when a cheaper route turns up. Its first
                // dequeue settles it, and any later, costlier copies are skipped.
                if (!closed.Add(node) || priority.cost > costs[node])
                {
                    continue;
                }

                if (node == goal)
                {
                    List<TNode> path = new List<TNode>();
                    stepCosts = new List<float>();
                    // Walks back from the goal through cameFrom, then reverses both lists so they
                    // run from start to goal.
                    for (TNode current = goal; current != start; current = cameFrom[current].previous)
                    {
                        path.Add(current);
                        stepCosts.Add(cameFrom[current].stepCost);
                    }

                    path.Add(start);
                    path.Reverse();
                    stepCosts.Reverse();
                    return path;
                }

                // Nodes are shared by searches running at the same time, so each node's neighbour
                // setup is done under that node's lock.
                lock (node)
                {
                    node.SetNeighbors();
                }

                for (int i = 0; i < node.NeighborsCount; i++)
                {
                    TNode neighbor = node.Neighbors[i];
                    if (neighbor == null || closed.Contains(neighbor) || !IsNeighborAvailableForNode(node, neighbor, outputData))
                    {
                        continue;
                    }

                    bool available;
                    float weight;
                    // IsAvailable and the Weight it sets are read under the same lock, so another
                    // search cannot change Weight between the two reads.
                    lock (neighbor)
                    {
                        available = neighbor.IsAvailable(start, goal, slot, outputData);
                        weight = neighbor.Weight;
                    }

                    if (!available)
                    {
                        continue;
                    }

                    // A negative weight counts as 0. For example, a multiplier of 1.5 and a weight
                    // of 2 give a step cost of 3; from a node costing 4, the neighbour is queued
                    // at 7 unless it is already known at 7 or less.
                    float stepCost = node.NeighborsWeightMultipliers[i] * Math.Max(0f, weight);
                    float newCost = priority.cost + stepCost;
                    if (!costs.TryGetValue(neighbor, out float knownCost) || newCost < knownCost)
                    {
                        costs[neighbor] = newCost;
                        cameFrom[neighbor] = (node, stepCost);
                        open.Enqueue(neighbor, (newCost, Vector3.Distance(neighbor.Position, goalPosition)));
                    }
                }
            }

            // Reached when the queue empties without the goal being settled; Calculate then marks
            // the request NotValid.
            return null;
        }
    }
}
