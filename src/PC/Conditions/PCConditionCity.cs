/*
 * Base class for conditions whose target is the city. It adds helpers for subclasses: it finds
 * buildings by id in the building manager's state, runs comparisons that also pass their outcome
 * to RefreshTraitQuotient, and fills log parameters with building names. This class leaves
 * CheckCondition to its subclasses.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions
{
    public abstract class PCConditionCity : PCCondition
    {
        public sealed override ETarget Target => ETarget.City;

        protected bool TryGetBuilding(string buildingId, PCBuildingManager buildingManager, out PCBuilding building)
        {
            string GetErrorText() => $"{nameof(PCConditionCityHasBuilding)}.{nameof(TryGetBuilding)}: cannot find building with id [{buildingId}]";

            // The lookup reads the manager's current state. A missing id logs only a warning,
            // returns false and leaves building at its default.
            if (!buildingManager.GetState().BuildingById.TryGetValue(buildingId, out building))
            {
                Debug.LogWarning(GetErrorText());
                return false;
            }

            return true;
        }

        protected virtual bool CompareValues(int val1, int val2, PCConditionDescription conditionDescription, IConditionContext context, EOperator eoperator = EOperator.Undefined)
        {
            // An explicit operator overrides the one in the description, unless it is Undefined.
            // Calling with the default argument therefore compares with
            // conditionDescription.Operator.
            var proceedOperator = eoperator != EOperator.Undefined ? eoperator : conditionDescription.Operator;
            bool result = CompareValues(val1, val2, proceedOperator);
            // RefreshTraitQuotient gets the operator that was actually used, including an
            // override.
            RefreshTraitQuotient(result, val1, val2, conditionDescription, context, proceedOperator);
            return result;
        }

        protected virtual bool CompareValues(float val1, float val2, PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool result = CompareValues(val1, val2, conditionDescription.Operator);
            // The float overload has no operator override and always uses the description's
            // operator.
            RefreshTraitQuotient(result, val1, val2, conditionDescription, context);
            return result;
        }

        public void UpdateLogParametersWithBuildingData(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters, PCBuildingManager buildingManager)
        {
            List<string> buildingParams = new List<string>();
            // Each id uses its localized building name, or the raw id if it is not found, so ids
            // "a" and "b" with only "a" known give "NameOfA, b". ValuesBeforeOperator must not be
            // null here.
            foreach(var val in conditionDescription.ValuesBeforeOperator)
            {
                if (TryGetBuilding(val, buildingManager, out var building))
                {
                    buildingParams.Add(building.GetLocalizedName());
                }
                else
                {
                    buildingParams.Add(val);
                }
            }

            // The key is added only if there was at least one value. Add throws if "Building" is
            // already present.
            if (!buildingParams.IsNullOrEmpty())
                parameters.Add("Building", string.Join(", ", buildingParams));
        }
    }
}
