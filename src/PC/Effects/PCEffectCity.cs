/*
 * Base for city-targeted effects. It provides helpers that look up a building definition by id and
 * pick one of its instances. The pick uses straight-line distance between logistic-point tiles and
 * the storage buildings plus the encampment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    public abstract class PCEffectCity : PCEffect
    {
        public override PCCondition.ETarget Target => PCCondition.ETarget.City;

        /// <summary>
        /// Logs an error when the id is unknown, and reports success only when a building came
        /// back.
        /// </summary>
        public bool TryGetBuilding(PCBuildingManager buildingManager, string buildingID, out PCBuilding building)
        {
            building = null;
            if (!buildingManager.TryGetBuilding(buildingID, out building))
            {
                Debug.LogError("There is no building with id: " + buildingID);
            }
            
            return building != null;
        }


        public PCBuildingInstance GetBuildingClosestToWarehouse(PCBuildingManager buildingManager, string buildingID, int minimalDistance, Func<PCBuildingInstance, bool> additionalCheck = null)
        {
            if (!TryGetBuilding(buildingManager, buildingID, out var building))
            {
                return null;
            }
            
            return GetBuildingClosestToWarehouse(buildingManager, building, minimalDistance, additionalCheck);
        }

        /// <summary>
        /// Returns the instance whose distance to some warehouse is the smallest one that is still
        /// at least minimalDistance. Until such a pair is found, it remembers the instance in the
        /// pair with the largest distance as a fallback. For example, with minimalDistance 10 and
        /// distances 4 and 7, the 7 instance is returned; a distance of 12 would be preferred.
        /// </summary>
        public PCBuildingInstance GetBuildingClosestToWarehouse(PCBuildingManager buildingManager, PCBuilding building, int minimalDistance, Func<PCBuildingInstance, bool> additionalCheck = null)
        {
            PCBuildingInstance resultBuildingInstance = null;
            PCBuildingInstance fallbackBuildingInstance = null;
            
            List<PCBuildingInstance> warehouseInstances = buildingManager.GetState().CreatedStructures.StorageBuildingInstances.ToList();

            // The encampment joins the candidate warehouses only when it is set.
            if (buildingManager.GetState().CreatedStructures.EncampmentInstance)
            {
                warehouseInstances.Add(buildingManager.GetState().CreatedStructures.EncampmentInstance);
            }

            if (warehouseInstances.Count == 0)
            {
                // With no warehouses, the first instance is returned without the deconstruction or
                // additionalCheck filters; this is null if there are no instances.
                return building.BuildingInstances.FirstOrDefault();
            }
            
            float closestDistance  = Single.MaxValue; 
            float furthestDistance = Single.MinValue;

            foreach (PCBuildingInstance instance in building.BuildingInstances)
            {
                // Instances being deconstructed and instances that fail additionalCheck are never
                // chosen, so the result is null if every instance is filtered out.
                if (instance.IsDuringDeconstruction())
                {
                    continue;
                }

                if (additionalCheck != null && !additionalCheck(instance))
                {
                    continue;
                }
                
                foreach (PCBuildingInstance warehouseInstance in warehouseInstances)
                {
                    float distance = Vector3.Distance(instance.LogisticPoint.Tile.CenterPosition, warehouseInstance.LogisticPoint.Tile.CenterPosition);

                    if (distance >= minimalDistance && distance < closestDistance)
                    {
                        closestDistance = distance;
                        resultBuildingInstance = instance;
                    }
                    else if (resultBuildingInstance == null && distance > furthestDistance)
                    {
                        furthestDistance = distance;
                        fallbackBuildingInstance = instance;
                    }
                }
            }

            return resultBuildingInstance != null ? resultBuildingInstance : fallbackBuildingInstance;
        }
    }
}
