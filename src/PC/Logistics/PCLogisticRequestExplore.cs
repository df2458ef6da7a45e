/*
 * Sends an explorer to an exploration point. Arrival does not end the request, because
 * DisposeOnComplete is false. Instead, CompletedRequest starts two timers. One runs for the
 * exploration action time and then finalizes. The other spawns a flare and then starts a third
 * timer that reveals terrain around the point. Finalizing decrements the logistic action count,
 * sends the executor home and disposes both the point and the request.
 */
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using PC.TechTree;
using Zenject;

namespace PC.Logistics
{
	public class PCLogisticRequestExplore : PCLogisticRequest
	{
		[Inject] private PCDefaults Defaults;
		[Inject] private PCTechTreeManager TechTreeManager;
		[Inject] private PCLogisticManager LogisticManager;
		
		[field: SerializeField] public PCLogisticExplorationPoint ExplorationPoint { get; private set; }
		[OdinSerialize, SerializeField] private PCTimeTickBasedEvent ExplorationProcess;
		[OdinSerialize, SerializeField] private PCTimeTickBasedEvent FlareRequest;
		[OdinSerialize, SerializeField] private PCTimeTickBasedEvent RevealRequest;
		
		protected override bool DisposeOnComplete => false;

		/// <summary>
		/// Deep water is added to the base restrictions once the scavenger swimming perk is
		/// unlocked.
		/// </summary>
		public override PCDataTilesTuple.EType TerrainRestrictions
		{
			get
			{
				var restrictions = base.TerrainRestrictions;
				if (!TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked())
				{
					restrictions |= PCDataTilesTuple.EType.DeepWater;
				}
				return restrictions;
			}
		}

		public void Initialize(PCLogisticExplorationPoint explorationPoint)
		{
			ExplorationPoint = explorationPoint;
			Direction = ELogisticRequestDirection.ToProvider;
			Initialize(ERequestConstrain.Explorer);
		}
		
		protected override void CompletedRequest()
		{
			base.CompletedRequest();
			ExplorationProcess = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.Data.ExplorationActionTime, FinalizeRequest);
			FlareRequest =
				PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.Data.ExplorationActionFlareSpawnTime,
					RequestFlareEffect);
		}

		private void RequestFlareEffect(PCTimeTickBasedEvent tickBasedEvent)
		{
			// The flare reference is cleared before the reveal timer is created.
			PC.TerrainGrid.PCTerrainGridController.Instance.RequestExplorationFlare(ExplorationPoint);
			FlareRequest = null;
			RevealRequest = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.Data.ExplorationActionRevealTime, RevealTerrain); 
		}

		private void RevealTerrain(PCTimeTickBasedEvent tickBasedEvent)
		{
			PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(Defaults.Data.ExplorationRange,
				ExplorationPoint.Tile.GetLogisticPosition(), null);
		}


		private void FinalizeRequest(PCTimeTickBasedEvent tickBasedEvent)
		{
			LogisticManager.GetState().DecreaseLogisticAction();
			Executor.ReturnToBase();
			ExplorationPoint.Dispose();
			Dispose();
		}

		/// <summary>
		/// Weight is the explore base plus the point's priority minus half the priority count,
		/// rounded down. For example, a base of 10, priority 3 and 5 priorities gives 10 + 3 − 2 =
		/// 11. The result is cached in LastCalculatedWeight.
		/// </summary>
		public override float Weight
		{
			get
			{
				int weight = Defaults.Data.ExploreBase;
				weight += ExplorationPoint.LogisticPriority.GetPriority() - Mathf.FloorToInt(Defaults.WorkforcePrioritiesCount / 2f);
				LastCalculatedWeight = weight;
				return weight;
			}
		}
	}
}
