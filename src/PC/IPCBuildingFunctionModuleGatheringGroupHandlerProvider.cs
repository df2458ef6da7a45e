/*
 * Range client with resource limits that also exposes its gathering group handler.
 */
namespace PC
{
	public interface IPCBuildingFunctionModuleGatheringGroupHandlerProvider : IRangeClient, IPCBuildingFunctionModuleResourceLimitHandlerProvider
	{
		PCBuildingFunctionModuleGatheringGroupHandler GatheringGroupHandler { get; }
	}
}
