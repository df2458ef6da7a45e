/*
 * Construction process contract combining workforce, production, construction requests and
 * logistic priority, exposing materials, products, archetype and cancellation.
 */
using PC.Citizens;
using PC.Logistics;

namespace PC
{
	public interface IConstructionProductionCycleProvider : IWorkforceProvider, IProductionClient, IPCConstructionRequestsProvider, IPCLogisticPriorityProvider
	{
		PCResourceSet GetConstructionMaterials { get; }
		PCResourceSet GetConstructionProducts { get; }

		IBuildableArchetype GetConstructionArchetype { get; }
		
		void CancelProcess();
		/// <summary>
		/// Is it a replacement for the structure?
		/// </summary>
		bool IsUpgradeCommand { get; }
	}
}
