/*
 * Checks whether a law, looked up by the id before the operator, has an established state matching
 * the value after the operator, and can force that state for autofill. The law's localized name
 * goes into log parameters under "Law". An id missing from the law manager's state makes the check
 * and fulfilment return false and adds no log parameter.
 */
using System.Collections.Generic;
using PC.Extensions;
using PC.Laws;
using Zenject;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasLaw", menuName = "PC/Conditions/City/HasLaw")]
    public class PCConditionCityHasLaw : PCConditionCity
    {
        [Inject] PCLawManager LawManager;

        #region Slots

        protected override int RequiredNumberOfValuesBeforeOperator => 1;

        protected override int RequiredNumberOfValuesAfterOperator => 1;

        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

        #endregion

        #region Conditions

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            // A condition that already holds returns true without touching the law.
            if(CheckCondition(conditionDescription, context) == false)
            {
                if(LawManager.GetState().LawsById.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCLaw law))
                {
                    bool isEstablished = false;
                    if(law.Established == false)
                    {
                        // An unestablished law is established with null and false arguments, and
                        // the result of TryToEstablish becomes the return value.
                        isEstablished = law.TryToEstablish(null, false, false);
                    }
                    else
                    {
                        // An established law that fails the check is registered for revocation,
                        // and the method still returns false because isEstablished stays false.
                        LawManager.RegisterLawRevoke(law);
                    }
                    
                    return isEstablished;
                }
                
                return false;
            }

            return true;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if(LawManager.GetState().LawsById.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCLaw law))
            {
                return CompareValues(law.Established, conditionDescription.ValuesAfterOperator[0]);
            }
            
            return false;
        }

        #endregion
        
        #region Effect Report

        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            if(LawManager.GetState().LawsById.TryGetValue(conditionDescription.ValuesBeforeOperator[0], out PCLaw law))
            {
                // Dictionary.Add throws if the "Law" key is already present in parameters.
                parameters.Add("Law", law.Asset.Data.NameKey.GetTranslationFromId());
            }
        }

        #endregion
    }
}
