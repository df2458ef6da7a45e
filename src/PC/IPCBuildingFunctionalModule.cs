/*
 * Provider interfaces through which a building exposes its functional modules: production, request
 * handling, stock, travelers, transmission, progress actions, resource production, depot, service
 * and police points. The file also holds the resource limit handler contract. Transmission,
 * progress-action, resource-production and service providers inherit the production provider, so
 * each of them also yields a production submodule. Request-handler and stock providers both
 * inherit the resource limit handler provider.
 */
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;

namespace PC
{
    public interface IPCBuildingFunctionModuleProductionProvider
    {
        PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule();
    }

    /// <summary>
    /// Production users receive the submodule through InitializeProductionLinking.
    /// CanStartProduction and CanFinishProduction let them gate each end of a production run.
    /// </summary>
    public interface IPCBuildingFunctionModuleProductionUser
    {
        void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule);
        bool CanStartProduction();
        bool CanFinishProduction();
    }

    public interface IPCBuildingFunctionModuleRequestHandlerProvider : IPCBuildingFunctionModuleResourceLimitHandlerProvider
    {
        PCBuildingFunctionModuleRequestHandler RequestHandler { get; }
    }

    public interface IPCBuildingFunctionModuleStockProvider : IPCBuildingFunctionModuleResourceLimitHandlerProvider
    {
        PCBuildingFunctionModuleStock StockModule { get; }
    }

    public interface IPCBuildingFunctionModuleTravelersHolderProvider
    {
        PCBuildingFunctionModuleTravelersHolder TravelersHolderModule { get; }
    }

    public interface IPCBuildingFunctionModuleTransmissionHandlerProvider : IPCBuildingFunctionModuleProductionProvider
    {
        PCBuildingFunctionModuleTransmissionHandler TransmissionHandlerModule { get; }
    }

    public interface IPCBuildingFunctionModuleResourceLimitHandlerProvider
    {
        IPCBuildingFunctionModuleResourceLimitHandler ResourceLimitHandler { get; }
    }

    public interface IPCBuildingFunctionModuleResourceLimitHandler
    {
        /// <summary>
        /// The amount comes back through an out parameter, so it is assigned even when the method
        /// returns false. Reservations are added and removed by count per resource.
        /// </summary>
        bool CanGatherMoreResource(PCResource resource, out int availableCount);
        void ReserveResource(PCResource resource, int count);
        void UnreserveResource(PCResource resource, int count);
    }

    public interface IPCBuildingFunctionModuleProgressActionHandlerProvider : IPCBuildingFunctionModuleProductionProvider
    {
        PCBuildingFunctionModuleProgressActionHandler ProgressActionHandler { get; }
    }

    public interface IPCBuildingFunctionModuleResourceProductionProvider : IPCBuildingFunctionModuleProductionProvider
    {
        PCBuildingFunctionModuleResourceProduction GetResourceProductionModule();
    }

    public interface IPCBuildingFunctionModuleResourceDepotProvider
    {
        PCBuildingFunctionModuleResourceDepot GetResourceDepotModule();
    }

    public interface IPCBuildingFunctionModuleServiceProvider : IPCBuildingFunctionModuleProductionProvider
    {
        PCBuildingFunctionModuleService GetServiceModule();
    }

    public interface IPCBuildingFunctionModulePolicePointHandlerProvider
    {
        PCBuildingFunctionModulePolicePointHandler GetPolicePointHandlerModule();
    }
}
