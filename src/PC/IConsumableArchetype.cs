/*
 * Archetype whose materials are gathered with production points and workforce slots, possibly
 * natural.
 */
namespace PC
{
	public interface IConsumableArchetype : IVisibleArchetype
	{
		PCResourceSet GetMaterials();

		int GetGatheringProductionPoints();
	
		int GetGatheringWorkforceSlots();
	
		bool CanGatherNow();

		bool IsNaturalResource();
	}
}
