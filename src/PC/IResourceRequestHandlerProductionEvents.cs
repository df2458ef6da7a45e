/*
 * Callbacks for apartment allocation into one building handler, packing between two building
 * handlers, and unpacking from a road handler into a building handler.
 */
namespace PC
{
	public interface IResourceRequestHandlerProductionEvents
	{
		void OnPerformedApartmentAllocation(PCBuildingResourceRequestHandler receivingHandler);
		void OnPerformedResourcePacking(PCBuildingResourceRequestHandler requestingHandler, PCBuildingResourceRequestHandler receivingHandler);
		void OnPerformedResourceUnpacking(PCRoadRequestHandler requestingHandler, PCBuildingResourceRequestHandler receivingHandler);
	}
}
