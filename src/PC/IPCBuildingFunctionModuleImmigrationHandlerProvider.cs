/*
 * Production provider that also returns its immigration handler module.
 */
namespace PC
{
    public interface IPCBuildingFunctionModuleImmigrationHandlerProvider : IPCBuildingFunctionModuleProductionProvider
	{
        PCBuildingFunctionModuleImmigrationHandler GetImmigrationHandlerModule();
    }
}
