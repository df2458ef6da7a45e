/*
 * Service and production provider that also exposes its electricity service module.
 */
namespace PC
{
	public interface IPCBuildingFunctionModuleElectricityServiceProvider : IPCBuildingFunctionModuleServiceProvider, IPCBuildingFunctionModuleProductionProvider
	{
		PCBuildingFunctionModuleElectricityService ElectricityService { get; }
	}
}
