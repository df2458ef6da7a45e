/*
 * Holds a world object's footprint on the terrain grid as a center tile plus bottom-left and
 * top-right corner tiles, serialized to JSON under short keys. The three Setup overloads copy
 * another footprint, collapse it to one tile, or set all three points. Range checks clamp against
 * the corners and compare against the center.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [Serializable]
    public class PCWorldObjectGridCoords : VMSerializableScriptableObject, IVMPoolable
    {
        /// <summary>
        /// Setters are private, so within this class the points change only through Setup.
        /// </summary>
        [field: SerializeField, JsonProperty(PropertyName = "C")]
        public Vector2Int CenterTileGridPosition                         { get; private set; }
        [field: SerializeField, JsonProperty(PropertyName = "BL")]
        public Vector2Int BottomLeftGridPosition                         { get; private set; }
        [field: SerializeField, JsonProperty(PropertyName = "TR")]
        public Vector2Int TopRightGridPosition                           { get; private set; }

        public override string ToString()
        {
            return $"[{CenterTileGridPosition.x}:{CenterTileGridPosition.y}]";
        }

        public void Setup(PCWorldObjectGridCoords objectTocopy)
        {
            Setup(objectTocopy.CenterTileGridPosition, objectTocopy.BottomLeftGridPosition, objectTocopy.TopRightGridPosition);
        }

        /// <summary>
        /// A single-tile footprint has all three points equal, so range clamping reduces to the
        /// center.
        /// </summary>
        public void Setup(Vector2Int tileGridPosition)
        {
            Setup(tileGridPosition, tileGridPosition, tileGridPosition);
        }

        public void Setup(Vector2Int centerTileGridPosition, Vector2Int bottomLeftGridPosition, Vector2Int topRightGridPosition)
        {
            CenterTileGridPosition     = centerTileGridPosition;
            BottomLeftGridPosition     = bottomLeftGridPosition;
            TopRightGridPosition       = topRightGridPosition;
        }

        /// <summary>
        /// Value comparison of all three points. A null argument returns false.
        /// </summary>
        public bool Equals(PCWorldObjectGridCoords other)
        {
            if (other == null)
                return false;
            if (CenterTileGridPosition.Equals(other.CenterTileGridPosition))
            {
                if (BottomLeftGridPosition.Equals(other.BottomLeftGridPosition))
                {
                    return TopRightGridPosition.Equals(other.TopRightGridPosition);
                }
            }

            return false;
        }

        /// <summary>
        /// Returning to the pool clears nothing, so the old points remain until the next Setup.
        /// </summary>
        public void OnReturnToPool()
        {
        }
    }
}
