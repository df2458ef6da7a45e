/*
 * After a citizen's move has run, this looks at the logistic path it took and updates long-path
 * flags against two thresholds from the defaults. The first check covers porter trips. A warehouse
 * worker carrying a production heap's resource out of a non-warehouse building sets that
 * building's far-from-warehouse status. The second check covers commuting. If the path joins the
 * citizen's residence and workplace in either direction, it sets HasLongPathToWork. Any other path
 * lets the citizen refresh its notification from its own direct path. Both checks cast Order to
 * PCCitizenPositionChangeOrder, so a command of this type must carry that order type.
 */
using PC.Logistics;
using PC.Positions;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenPositionChangeCommand : PCAbstractPositionChangeCommand
    {
        protected override void OnRun()
        {
            // The two checks read the same path but write to different objects: the first to the
            // source building, the second to the citizen.
            CheckLongPathProductionWarehouse();
            CheckLongPathWorkslotResidence();
        }

        private void CheckLongPathProductionWarehouse()
        {
            if (!IsFromWarehouseToProductionBuildingOrViceVersa(out PCBuildingInstance buildingInstance, out bool isNearest))
                return;

            // The comparison is strict, so a path value equal to the threshold does not count as
            // long.
            bool setLongPathValue = LogisticPath.GetLogisticValue() > Defaults.Data.LongPathProductionWarehouseThreshold;

            // The status is overwritten both ways on every qualifying trip. A short trip, or one
            // whose destination is not the closest structure for the request, clears a flag set
            // earlier.
            buildingInstance.SetFarFromWarehouseStatus(setLongPathValue && isNearest);
        }

        private void CheckLongPathWorkslotResidence()
        {
            PCCitizenPositionChangeOrder order = (PCCitizenPositionChangeOrder)Order;
            if (!IsFromWorkplaceToResidenceOrViceVersa())
            {
                // Not a commute, so HasLongPathToWork is left as it was and the citizen re-derives
                // its notification itself.
                order.Citizen.RefreshLongPathNotificationBasedOnLongDirectPath();
                return;
            }
            bool setLongPathValue = LogisticPath.GetLogisticValue() > Defaults.Data.LongPathWorkslotResidenceThreshold;

            // Assigned on every commute, so a later short commute clears the flag again.
            order.Citizen.HasLongPathToWork = setLongPathValue;
        }

        /// <summary>
        /// Checks run in order and the method returns false at the first one that fails. It yields
        /// true only for a warehouse worker with a porter-constrained request, moving from a
        /// building that is neither warehouse nor encampment to a building, where the request is a
        /// heap request from production activity. buildingInstance may already be set when false is
        /// returned, but the only caller ignores it then.
        /// </summary>
        private bool IsFromWarehouseToProductionBuildingOrViceVersa(out PCBuildingInstance buildingInstance, out bool isNearest)
        {
            buildingInstance = null;
            isNearest = false;
            var destinationStructureInstance = LogisticPath.GetDestinationStructureInstance();
            var sourceStructureInstance = LogisticPath.GetSourceStructureInstance();

            if (destinationStructureInstance == null || sourceStructureInstance == null)
                return false;

            var order = (PCCitizenPositionChangeOrder)Order;
            // Each link of the chain is checked for null, and any missing link means the citizen
            // does not count as a warehouse worker.
            bool isWarehouseWorker = order.Citizen.Workplace != null &&
                                 order.Citizen.Workplace.CurrentFunction != null &&
                                 order.Citizen.Workplace.CurrentFunction.BuildingInstance != null &&
                                 order.Citizen.Workplace.CurrentFunction.BuildingInstance.IsWarehouse();

            if (!isWarehouseWorker)
                return false;

            if (order.LogisticRequestExecuteCommand == null)
                return false;

            var logisticRequest = order.LogisticRequestExecuteCommand.GetRequest();
            if (logisticRequest == null)
                return false;

            if (!logisticRequest.HasRequestsConstrains(ERequestConstrain.Porter))
                return false;

            if (sourceStructureInstance.BuildingInstance == null || sourceStructureInstance.BuildingInstance.IsWarehouseOrEncampmentBuilding())
                return false;

            buildingInstance = sourceStructureInstance.BuildingInstance;
            if (destinationStructureInstance.BuildingInstance == null)
                return false;
            // Evaluated before the request-type check, so it can be true even when the method then
            // returns false.
            isNearest = destinationStructureInstance.BuildingInstance.IsClosestStructureForRequest(logisticRequest);

            // Request types other than PCLogisticRequestResourceFromHeap fail this pattern match
            // and give false.
            return logisticRequest is PCLogisticRequestResourceFromHeap resourceFromHeap && resourceFromHeap.Heap.IsFromProductionActivity();
        }

        private bool IsFromWorkplaceToResidenceOrViceVersa()
        {
            var destinationStructureInstance = LogisticPath.GetDestinationStructureInstance();
            var sourceStructureInstance = LogisticPath.GetSourceStructureInstance();

            if(destinationStructureInstance == null || sourceStructureInstance == null)
                return false;
         
            var order = (PCCitizenPositionChangeOrder)Order;
            var workplace = order.Citizen.Workplace;
            var residence = order.Citizen.Residence;

            if (workplace == null || residence == null)
                return false;

            // The residence is matched through the citizens-holder module of the building's active
            // function, while the workplace is matched by scanning the building's workforces.
            var isSourceStructureResidence = IsTheSameStructure(residence, sourceStructureInstance);
            var isDestinationStructureResidence = IsTheSameStructure(residence, destinationStructureInstance);
            var isSourceStructureWorkplace = IsTheSameStructure(workplace, sourceStructureInstance);
            var isDestinationStructureWorkplace = IsTheSameStructure(workplace, destinationStructureInstance);

            return (isSourceStructureResidence && isDestinationStructureWorkplace) || (isDestinationStructureResidence && isSourceStructureWorkplace);
        }

        /// <summary>
        /// Uses reference equality against each workforce of the structure's building. An empty
        /// workforce list gives false.
        /// </summary>
        private bool IsTheSameStructure(PCCitizenWorkforce workforce, PCStructureInstance structure)
        {
            if (structure == null || structure.BuildingInstance == null)
                return false;

            if (structure.BuildingInstance.GetWorkforces() == null)
                return false;

            foreach (var buildingWorkforce in structure.BuildingInstance.GetWorkforces())
            {
                if (workforce == buildingWorkforce)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the building's active function is consulted, so a residence module belonging to an
        /// inactive function never matches.
        /// </summary>
        private bool IsTheSameStructure(PCBuildingFunctionModuleCitizensHolder residence, PCStructureInstance structure)
        {
            if (structure == null || structure.BuildingInstance == null || structure.BuildingInstance.ActiveFunction == null)
                return false;

            if (structure.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleCitizensHolderProvider f)
                return f.CitizensHolderModule == residence;
            
            return false;
        }
    }
}
