/*
 * Single access point to a structure's related objects: structure and building instances, building
 * definition, road and road instance, construction cycle provider, and moving building instance.
 */
using PC.Buildings;
using PC.Logistics;

namespace PC
{
    public interface IStructureDetailsProvider
    {
        PCStructureInstance ProvideStructureInstance { get; }
        PCBuildingInstance ProvideBuildingInstance { get; }
        PCBuilding ProvideBuilding { get; }
        PCLogisticRoad ProvideRoad { get; }
        PCLogisticRoadInstance ProvideRoadInstance { get; }
        IConstructionProductionCycleProvider ProvideConstructionCycleProvider { get; }
        PCMovingBuildingInstance ProvideMovingBuildingInstance { get; }
    }
    
}
