/*
 * Gives access to a building's citizen tribe filter handler.
 */
namespace PC
{
	public interface IPCBuildingCitizenTribeFilterHandlerProvider
	{
		PCBuildingCitizenTribeFilterHandler GetCitizenTribeFilterHandler();
	}
}
