/*
 * Exposes the pier handler module of a building function.
 */
namespace PC
{
	public interface IPCBuildingFunctionModulePierHandlerProvider
	{
		PCBuildingFunctionModulePierHandler PierHandlerModule { get; }
	}
}
