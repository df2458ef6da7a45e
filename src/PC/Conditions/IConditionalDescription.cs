/*
 * Presents a condition as a type, the values before an operator, the operator, and the values
 * after it. Each part is read through a property and replaced through a separate Set method.
 */
using Newtonsoft.Json;
using IXRANEX;

namespace PC.Conditions
{
    [JsonIgnoreSerialization]
    public interface IConditionalDescription
    {
        string ConditionType { get; }
        void SetConditionType(string conditionType);
    
        string[] ValuesBeforeOperator { get; }
        void SetValuesBeforeOperator(string[] valuesBeforeOperator);
    
        PCCondition.EOperator Operator { get; }
        void SetOperator(PCCondition.EOperator newOperator);
    
        string[] ValuesAfterOperator { get; }
        void SetValuesAfterOperator(string[] valuesAfterOperator);
    }
}
