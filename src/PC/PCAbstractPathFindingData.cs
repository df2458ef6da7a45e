using IXRANEX;
using VM.Pathfinding;
using PC.TerrainGrid;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;

namespace PC
{
    /// <summary>
    /// Pooled path request between two tiles; PathState tracks it from Created to Ready or
    /// Destroyed.
    /// </summary>
    [System.Serializable]
    public abstract class PCAbstractPathFindingData<AstarNode, PathFindingData> : VMSerializableScriptableObject, VMIPathFindingOutput<AstarNode, PathFindingData>, IVMPoolable
        where AstarNode : VMAStarNode<AstarNode, PathFindingData>
        where PathFindingData : PCAbstractPathFindingData<AstarNode, PathFindingData>
    {
        /// <summary>
        /// Shared by all instances of one generic type, so names must be built on one thread at a
        /// time.
        /// </summary>
        private static StringBuilder NameStringBuilder = new StringBuilder();

        [SerializeField]
        private Vector2Int _Start;
        public Vector2Int Start
        {
            get
            {
                return _Start;
            }
        }

        [SerializeField]
        private Vector2Int _End;
        public Vector2Int End
        {
            get
            {
                return _End;
            }
        }


        [JsonIgnore]
        public bool IsHighPriority { get; private set; }

        [field: SerializeField]
        [field: JsonIgnore]
        public virtual List<AstarNode> AStarNodes { get; set; }

        [field: SerializeField]
        public List<float> PathCosts { get; set; }

        [field: SerializeField]
        public float PathValue { get; set; }
        /// <summary>
        /// Public field, set directly or through SetState.
        /// </summary>
        public EPathState PathState;
        [field: SerializeField]
        public float FinalCostMultiplier { get; set; }

        [field: SerializeField]
        public HashSet<PCTerrainGridTile> StartTilesAllowedToIgnore { get; set; }

        [field: SerializeField]
        public HashSet<PCTerrainGridTile> EndTilesAllowedToIgnore { get; set; }

        [field: SerializeField]
        public EPathCheckType PathCheckType { get; set; }

        [field: SerializeField]
        public PCDataTilesTuple.EType AllowedTerrain { get; private set; }

        [field: SerializeField]
        public PCPathFindingDataModifiers Modifiers { get; private set; }

        [field: SerializeField]
        public Action<PathFindingData> OnPathReady { get; set; }
        [field: SerializeField]
        public Action<PathFindingData> OnReleased { get; set; }
        [field: SerializeField]
        public Action OnDestroyed { get; set; }

        [field: SerializeField]
        public bool WasDestroyed { get; set; } = false;

        /// <summary>
        /// -1 means no thread has been recorded.
        /// </summary>
        [field: SerializeField]
        public int ThreadUsedToCalculate { get; set; } = -1;

        public virtual PathFindingData Initialize(
            Vector2Int start,
            Vector2Int end,
            Action<PathFindingData> onPathReady,
            PCDataTilesTuple.EType allowedTerrain,
            PCPathFindingDataModifiers modifiers,
            EPathCheckType pathCheckType = EPathCheckType.None,
            bool isHighPriority = true
        )
        {
            IsHighPriority = isHighPriority;

            FinalCostMultiplier = 1;

            // Modifiers are copied into a pooled object parented to this request, so the caller's
            // object can be reused freely.
            Modifiers = this.PoolingManager.Create<PCPathFindingDataModifiers>(this);
            Modifiers.Initialize(modifiers);

            PathCheckType = pathCheckType;
            AllowedTerrain = allowedTerrain;
            _Start = start;
            _End = end;

            #region Set Debug Name
            if(VMAStar<PCAStarNode, PCPathFindingData>.DEBUG_MODE)
            {
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Clear();
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append('[');
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(_Start.x);
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(':');
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(_Start.y);
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append("]->[");
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(_End.x);
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(':');
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(_End.y);
                PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.Append(']');

                name = PCAbstractPathFindingData<AstarNode, PathFindingData>.NameStringBuilder.ToString();
            }
            #endregion

            OnPathReady = onPathReady;
            // Start equal to end needs no search: the path is ready at once with value 0.
            if (_Start == _End)
            {
                PathValue = 0f;
                PathState = EPathState.Ready;
            }
            else
            {
                PathState = EPathState.Created;
            }

            return this as PathFindingData;
        }

        public virtual void SetState(EPathState pathState)
        {
            PathState = pathState;
        }

        public virtual EPathState GetState()
        {
            return PathState;
        }
        /// <summary>
        /// Only Ready counts as an existing path; ReadyButFull is ready but not existing.
        /// </summary>
        public bool Exists()
        {
            return PathState == EPathState.Ready;
        }

        public bool IsReady()
        {
            return PathState == EPathState.Ready || PathState == EPathState.ReadyButFull;
        }

        public virtual void Release()
        {
            OnReleased?.Invoke(this as PathFindingData);
        }

        /// <summary>
        /// Returns false and calls nothing until the state is Ready or ReadyButFull.
        /// </summary>
        public bool TryToSendReady()
        {
            if (IsReady())
            {
                OnPathReady?.Invoke(this as PathFindingData);
                return true;
            }

            return false;
        }

        public virtual void OnReturnToPool()
        {
            // Listeners on OnDestroyed are told before all callbacks are cleared, so pooled reuse
            // never calls old owners.
            SetState(EPathState.Destroyed);

            OnDestroyed?.Invoke();

            OnPathReady = null;
            OnReleased = null;
            OnDestroyed = null;

            PathValue = 0f;
            PathCosts = null;
            AStarNodes = null;

            // Reset to the Initialize default so a reused request starts high priority.
            IsHighPriority = true;

            if (Modifiers != null)
            {
                // Only modifiers owned by this request return to the pool; unparented ones are
                // destroyed; those owned by another object are left alone.
                if (Modifiers.Parent == this)
                {
                    PoolingManager.ReturnToPool(Modifiers);
                }
                else if (Modifiers.Parent == null)
                {
                    DestroyImmediate(Modifiers);
                }
            }
            Modifiers = null;
        }

        public override void OnDestroy()
        {
            SetState(EPathState.Destroyed);

            WasDestroyed = true;

            OnDestroyed?.Invoke();

            if (Modifiers)
            {
                DestroyImmediate(Modifiers);
            }

            base.OnDestroy();
        }
    }
}
