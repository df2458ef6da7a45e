/*
 * Production provider that also returns its experience gathering handler module.
 */
namespace PC
{
	public interface IPCBuildingFunctionModuleExperienceGatheringHandlerProvider : IPCBuildingFunctionModuleProductionProvider
	{
		PCBuildingFunctionModuleExperienceGatheringHandler GetExperienceGatheringHandlerModule();
	}
}
