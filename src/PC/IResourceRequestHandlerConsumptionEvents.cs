/*
 * Callbacks for performed construction and consumption, each passing the provider involved.
 */
namespace PC
{
	public interface IResourceRequestHandlerConsumptionEvents
	{
		void OnPerformedConstruction(IConstructionProductionCycleProvider provider);
		void OnPerformedConsumption(IConsumableArchetype provider);
	}
}
