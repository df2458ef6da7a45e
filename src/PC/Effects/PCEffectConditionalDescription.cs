/*
 * Description for effect lines that start with "where". The base constructor returns early on
 * "where", so this constructor parses the condition target from the second word. It passes the
 * remaining words to PCCondition, which fills ConditionType, the values and the operator through
 * the setters, and then it parses the effect type and values. Execute asks the condition for every
 * target that fulfills it and runs the effect once per target.
 */
using System.Linq;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    public class PCEffectConditionalDescription : PCEffectDescription, IConditionalDescription
    {
        [field: SerializeField] public string ConditionType { get; private set; }
        /// <summary>
        /// Filled from the second word of the text before the dot; it also overwrites _Target at
        /// the end of construction.
        /// </summary>
        [SerializeField] private PCCondition.ETarget _ConditionTarget;
        [Header("Where")]
        [SerializeField] private PCCondition _Condition;
        public PCCondition.ETarget ConditionTarget => _ConditionTarget;
        public PCCondition Condition => _Condition;

        public void SetConditionType(string conditionType)
        {
            ConditionType = conditionType;
        }
        
        [field: SerializeField] public string[] ValuesBeforeOperator { get; private set; }
        public void SetValuesBeforeOperator(string[] valuesBeforeOperator)
        {
            ValuesBeforeOperator = valuesBeforeOperator;
        }
        
        [field: SerializeField] public PCCondition.EOperator Operator { get; private set; }
        public void SetOperator(PCCondition.EOperator newOperator)
        {
            Operator = newOperator;
        }
        
        [field: SerializeField] public string[] ValuesAfterOperator { get; private set; }
        public void SetValuesAfterOperator(string[] valuesAfterOperator)
        {
            ValuesAfterOperator = valuesAfterOperator;
        }

        /// <summary>
        /// The base constructor runs first and leaves Target, TargetID and the values at their
        /// defaults because of its "where" check.
        /// </summary>
        public PCEffectConditionalDescription(string rawEffect) : base(rawEffect)
        {
            string[] targetEffect = ParseTargetEffect(rawEffect);
            // We need to omit first two arguments (where, Target)
            string[] conditionType = targetEffect[0].Split(' ');
            // An unknown target logs an error, but parsing continues with the default value.
            if (!PCCondition.TryParseTarget(conditionType[1], out _ConditionTarget))
            {
                Debug.LogError("Unknown Effect Condition Target in [" + rawEffect + "]");
            }
            PCCondition.SetupConditionalDescription(string.Join(" ", conditionType.Skip(2).ToArray()), this);
            
            string[] effectTypeAndValues = targetEffect[1].Split(' ');
            ParseEffectTypeAndValues(effectTypeAndValues, rawEffect);
            
            // If it's conditional we're comparing targets of effect description instead of current target
            _Target = _ConditionTarget;
        }

        public override void Execute(IConditionContext context)
        {
            if (_Effect == null)
            {
                Debug.LogError($"{nameof(PCEffectConditionalDescription)}[{EffectType}].{nameof(Execute)}: _Effect reference is null, context [{context}]");
                return;
            }
            
            // The effect's value-count check runs again for each target, and no target means no
            // execution.
            foreach (var target in _Condition.GetFulfillingTargets(this, context))
            {
                _Effect.TryToExecute(this, context, target);
            }
        }
    }
}
