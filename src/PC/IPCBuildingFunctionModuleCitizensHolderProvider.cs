/*
 * Exposes the citizens holder module of a building function.
 */
namespace PC
{
	public interface IPCBuildingFunctionModuleCitizensHolderProvider
	{
		PCBuildingFunctionModuleCitizensHolder CitizensHolderModule { get; }
	}
}
