/*
 * Exposes the expedition handler module of a building function.
 */
namespace PC
{
	public interface IPCBuildingFunctionModuleExpeditionHandlerProvider
	{
		PCBuildingFunctionModuleExpeditionHandler ExpeditionHandlerModule { get; }
	}
}
