/*
 * Declares access to citizen needs queues and adds adjusting requests to the partial construction
 * requests provider.
 */
using PC.Logistics;
using PC.StructureGrid;
namespace PC
{
	public interface IPCCitizenNeedsScanner
	{
		void AddCitizenNeedsToOutputQueue(PCResourceSet resourceSet);
		PCResourceSet GetCitizenNeedsInputQueue();
	}
	public partial interface IPCConstructionRequestsProvider
	{
		PCResourceSet GetAdjustingRequestsSet();
	}
}
