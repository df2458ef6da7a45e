/*
 * Runs one pathfinding request for a PCLogisticPath. Run takes pooled PCPathFindingData for the
 * path's source and destination tiles. Calculate either passes that data to PCPathFinding or, when
 * source and destination are the same point, completes at once. Completion hands the data to the
 * path through OnCalculated, which reparents the data and returns this command to the pool.
 */
using System;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;
using IXRANEX;
using VM.Pathfinding;

using PC.TerrainGrid;

namespace PC.Logistics {
	public class PCLogisticPathCalculateCommand : VMSerializableScriptableObject, IVMPoolable {
		[SerializeField] private PCLogisticPath LogisticPath;
		[SerializeField] private PCPathFindingData PathData;
		[field: SerializeField] public event Action<PCLogisticPath> Completed;
		
		private PCPathFinding PathFinding => PCPathFinding.Instance;

		public PCPathFindingData GetPathData => PathData;

		public void Run(PCLogisticPath logisticPath, PCDataTilesTuple.EType allowedTerrain, PCPathFindingDataModifiers modifiers, bool calculate = true, bool highPriority = true) {
			LogisticPath = logisticPath;
			PathData = PoolingManager.Create<PCPathFindingData>(this);

			PathData.Initialize(
				LogisticPath.GetSourceTilePosIndex(),
				LogisticPath.GetDestinationTilePosIndex(),
				OnPathCalculatedForCalculateCommand,
				allowedTerrain,
				modifiers,
				isHighPriority: highPriority
			);

			if (calculate) {
				Calculate();
			}
		}

		private void OnPathCalculatedForCalculateCommand(PCPathFindingData pathData) {
			LogisticPath.OnCalculated(pathData);
			pathData.OnPathReady -= OnPathCalculatedForCalculateCommand;
			Completed?.Invoke(LogisticPath);
		}

		public void Calculate() {
			// Compares logistic points, so a path built from a tile index, whose Source is null,
			// always goes through pathfinding.
			if (LogisticPath.GetSource() != LogisticPath.GetDestination()) {
				PathFinding.PreparePath(PathData);
			} else {
				OnPathCalculatedForCalculateCommand(PathData);
			}
		}

		public override void OnDestroy() {
			if (PCGameController.CanExecuteOnDestroyMethod(this) && PathData) {
				PathData.OnPathReady -= OnPathCalculatedForCalculateCommand;
				PathData = null;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Data still parented to this command never reached the path and is pooled along with it;
		/// data already adopted by the path only loses this command's callback.
		/// </summary>
		public void OnReturnToPool() {
			Completed = null;
			LogisticPath = null;
			
			if (PathData == null) {
				return;
			}

			if (PathData.Parent == this) {
				PoolingManager.ReturnToPool(PathData);
			} else {
				PathData.OnPathReady -= OnPathCalculatedForCalculateCommand;
			}
			
			PathData = null;
		}
	}
}
