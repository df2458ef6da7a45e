/*
 * Parses effect text of the form "Target [id].EffectType v1 v2 ...". The part before the first dot
 * gives the target and an optional integer TargetID. The part after it is split on spaces into the
 * effect type and its values. The constructor does not set _Effect; Execute logs and returns while
 * it is null.
 */
using System;
using System.Collections.Generic;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.Effects
{
    [JsonIgnoreSerialization]
    public class PCEffectDescription
    {
        [field: SerializeField] public string EffectType { get; private set; }

        [SerializeField] protected PCCondition.ETarget _Target;
        public PCCondition.ETarget Target => _Target;
        [SerializeField] private int _TargetID;
        public int TargetID => _TargetID;

        [SerializeField] protected List<string> _Values;
        public IReadOnlyList<string> Values => _Values;

        [SerializeField] protected PCEffect _Effect;
        public PCEffect Effect => _Effect;
        
        public PCEffectDescription(string rawEffect)
        {
            string[] targetEffect = ParseTargetEffect(rawEffect);
            
            string[] target = targetEffect[0].Split(' ');

            // The "where" check here trims and ignores case, and it leaves the rest of the parsing
            // to the conditional subclass.
            if (string.Equals(target[0].Trim(), "where", StringComparison.CurrentCultureIgnoreCase)) return;

            if (!PCCondition.TryParseTarget(target[0], out _Target))
            {
                Debug.LogError("Unknown Effect Target in [" + rawEffect + "] ");
            }
            if (target.Length > 1)
            {
                // A missing or non-numeric id leaves TargetID at 0.
                Int32.TryParse(target[1], out _TargetID);
            }

            string[] effectTypeAndValues = targetEffect[1].Split(' ');
            ParseEffectTypeAndValues(effectTypeAndValues, rawEffect);
        }

        protected string[] ParseTargetEffect(string rawEffect)
        {
            // Splits only at the first dot, so "City.AddTrait a.b" gives "City" and "AddTrait
            // a.b". With no dot, Substring throws, and the error is logged and then rethrown.
            var dotPosition = rawEffect.IndexOf('.');
            try
            {
                var split = rawEffect.Substring(0, dotPosition);
                var target = rawEffect.Substring(dotPosition + 1, rawEffect.Length - dotPosition - 1);
                return new[] {split, target};
            }
            catch (Exception)
            {
                if (dotPosition < 0)
                {
                    Debug.LogError("There is no dot '.' in effect description: [" + rawEffect + "]");
                }

                throw;
            }
        }

        /// <summary>
        /// For example, "AddTrait brave" gives EffectType "AddTrait" and the values ["brave"];
        /// doubled spaces produce empty value strings.
        /// </summary>
        protected void ParseEffectTypeAndValues(string[] effectAndValues, string rawEffect)
        {
            EffectType = effectAndValues[0];
            _Values = new List<string>();
            if (effectAndValues.Length == 0)
            {
                Debug.LogError("Effect Values missing in [" + rawEffect + "]");
            }

            for (int i = 1; i < effectAndValues.Length; i++)
            {
                _Values.Add(effectAndValues[i]);
            }
        }
        
        public virtual void Execute(IConditionContext context)
        {
            if (_Effect == null)
            {
                Debug.LogError($"{nameof(PCEffectDescription)}[{EffectType}].{nameof(Execute)}: _Effect reference is null, context [{context}]");
                return;
            }
            
            // Runs the value-count check and, if it passes, the effect with this description.
            _Effect.TryToExecute(this, context);
        }
    }

}
