/*
 * Entry points through which production work reaches a resource request handler: completed
 * construction, gathering from cuts, expeditions and immigration, forced starts and stops, active
 * process data, and cycle refreshes driven by electricity or day progress.
 */
namespace PC
{
	public interface IResourceRequestHandlerChangesCaller
	{
		void OnBuildingConstructionComplete(IConstructionProductionCycleProvider asset);
		void OnGatherFromCutPerformed(PCNatResource asset, float cutRatio);
		void ForceGatherFromCut(PCNatResource asset);
		void ForceStopGatherFromCut(int gatherCount);
		void OnPerformedExpedition(PCResourceSet price, PCResourceSet result, PCResourceSet materials, bool addToOutputQueue);
		/// <summary>
		/// Only this member lets the caller pass sendResourceChangeUpdate, which defaults to true.
		/// </summary>
		void ForceExpedition(PCResourceSet price, PCResourceSet result, PCResourceSet materials, bool addToOutputQueue, bool sendResourceChangeUpdate = true);
		void ForceStopExpedition(PCResourceSet price, PCResourceSet result, PCResourceSet materials);
		void OnPerformedImmigration(PCResourceSet price, PCResourceSet result, PCResourceSet materials);
		void SetActiveProcessData(ActiveProcessData data);
		void CallResourceChangeUpdate();
		void HandleCyclesBasedOnElectricityAvailability();
		void RefreshProductionCycle(float dayProgressInCycles, bool updateReason = false);
	}
}
