using System;
using System.Collections.Generic;
using UnityEngine;

namespace IXRANEX.Algorithm
{
    /// <summary>
    /// Flood fills over a grid of positions within [min, max] (both inclusive), moving up, down,
    /// left and right. canFill(source, target) decides whether the fill may step from source into
    /// target (the start is asked as (start, start)); fill(target) runs at once for each position
    /// entered, and no position is entered twice. Both return false when the start itself can't
    /// be filled.
    /// </summary>
    public static class VMFloodFill
    {
        private static readonly Vector2Int[] Directions =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
        };

        /// <summary>
        /// Breadth-first: positions nearest to the start are tried first, so a condition can stop
        /// the fill as soon as it has found what it looks for.
        /// </summary>
        public static bool FloodFill(int minX, int minY, int maxX, int maxY, Vector2Int start, Func<Vector2Int, Vector2Int, bool> canFill, Action<Vector2Int> fill)
        {
            if (!IsInside(start, minX, minY, maxX, maxY) || !canFill(start, start))
            {
                return false;
            }

            HashSet<Vector2Int> visited = new HashSet<Vector2Int> { start };
            Queue<Vector2Int> queue = new Queue<Vector2Int>();
            fill(start);
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                Vector2Int source = queue.Dequeue();
                foreach (Vector2Int direction in Directions)
                {
                    Vector2Int target = source + direction;
                    if (!IsInside(target, minX, minY, maxX, maxY) || visited.Contains(target) || !canFill(source, target))
                    {
                        continue;
                    }

                    visited.Add(target);
                    fill(target);
                    queue.Enqueue(target);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills whole horizontal runs at a time, then seeds the rows above and below from each
        /// run.
        /// </summary>
        public static bool ScanLineFloodFill(int minX, int minY, int maxX, int maxY, Vector2Int start, Func<Vector2Int, Vector2Int, bool> canFill, Action<Vector2Int> fill)
        {
            if (!IsInside(start, minX, minY, maxX, maxY) || !canFill(start, start))
            {
                return false;
            }

            HashSet<Vector2Int> visited = new HashSet<Vector2Int>();
            Stack<(Vector2Int seed, Vector2Int source)> seeds = new Stack<(Vector2Int, Vector2Int)>();
            visited.Add(start);
            fill(start);
            seeds.Push((start, start));

            while (seeds.Count > 0)
            {
                Vector2Int seed = seeds.Pop().seed;
                int left = seed.x;
                while (TryEnter(new Vector2Int(left, seed.y), new Vector2Int(left - 1, seed.y), minX, minY, maxX, maxY, visited, canFill, fill))
                {
                    left--;
                }

                int right = seed.x;
                while (TryEnter(new Vector2Int(right, seed.y), new Vector2Int(right + 1, seed.y), minX, minY, maxX, maxY, visited, canFill, fill))
                {
                    right++;
                }

                for (int x = left; x <= right; x++)
                {
                    Vector2Int source = new Vector2Int(x, seed.y);
                    foreach (int dy in new[] { 1, -1 })
                    {
                        Vector2Int target = new Vector2Int(x, seed.y + dy);
                        if (TryEnter(source, target, minX, minY, maxX, maxY, visited, canFill, fill))
                        {
                            seeds.Push((target, source));
                        }
                    }
                }
            }

            return true;
        }

        private static bool TryEnter(Vector2Int source, Vector2Int target, int minX, int minY, int maxX, int maxY, HashSet<Vector2Int> visited, Func<Vector2Int, Vector2Int, bool> canFill, Action<Vector2Int> fill)
        {
            if (!IsInside(target, minX, minY, maxX, maxY) || visited.Contains(target) || !canFill(source, target))
            {
                return false;
            }

            visited.Add(target);
            fill(target);
            return true;
        }

        private static bool IsInside(Vector2Int position, int minX, int minY, int maxX, int maxY)
        {
            return position.x >= minX && position.x <= maxX && position.y >= minY && position.y <= maxY;
        }
    }
}
