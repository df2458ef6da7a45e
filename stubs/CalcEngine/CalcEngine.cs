// Stand-in for the CalcEngine formula evaluator (CalcEngine): evaluates Excel-style formulas such as AND(C1,C2) over named variables, parsing and evaluating through NCalc.
using System;
using System.Collections.Generic;
using System.Globalization;
using NCalc;
using NCalc.Handlers;

namespace CalcEngine
{
    public class CalcEngine
    {
        private readonly Dictionary<string, Expression> ExpressionCache = new Dictionary<string, Expression>();
        private bool CacheExpressionsValue = true;

        /// <summary>
        /// Values of the names a formula uses. The dictionary is read at evaluation time, so the
        /// caller may change it between calls.
        /// </summary>
        public IDictionary<string, object> Variables { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parsed formulas are kept for reuse while this is on; turning it off drops them.
        /// </summary>
        public bool CacheExpressions
        {
            get
            {
                return CacheExpressionsValue;
            }
            set
            {
                CacheExpressionsValue = value;
                if (!value)
                {
                    ExpressionCache.Clear();
                }
            }
        }

        /// <summary>
        /// Evaluates the formula; contextId only names the caller in the error message when the
        /// formula is wrong or uses an unknown name.
        /// </summary>
        public object Evaluate(string expression, string contextId)
        {
            try
            {
                return GetExpression(expression).Evaluate();
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Formula [" + expression + "] could not be evaluated (context: " + (contextId ?? "none") + "): " + exception.Message, exception);
            }
        }

        private Expression GetExpression(string text)
        {
            if (CacheExpressionsValue && ExpressionCache.TryGetValue(text, out Expression cached))
            {
                return cached;
            }

            Expression expression = new Expression(text, ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
            expression.EvaluateParameter += OnEvaluateParameter;
            expression.EvaluateFunction += OnEvaluateFunction;

            if (CacheExpressionsValue)
            {
                ExpressionCache[text] = expression;
            }
            return expression;
        }

        private void OnEvaluateParameter(string name, ParameterEventArgs args)
        {
            if (Variables != null && Variables.TryGetValue(name, out object value))
            {
                args.Result = value;
                return;
            }
            throw new KeyNotFoundException("Unknown name in formula: " + name);
        }

        /// <summary>
        /// Excel's AND and OR, in any letter case; NCalc has them only as operators.
        /// </summary>
        private static void OnEvaluateFunction(string name, FunctionEventArgs args)
        {
            if (string.Equals(name, "AND", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = Combine(args.Parameters, true);
            }
            else if (string.Equals(name, "OR", StringComparison.OrdinalIgnoreCase))
            {
                args.Result = Combine(args.Parameters, false);
            }
        }

        /// <summary>
        /// AND (all) or OR (any) over the arguments, stopping at the first argument that decides
        /// the result.
        /// </summary>
        private static bool Combine(FunctionData args, bool all)
        {
            for (int i = 0; i < args.Count; i++)
            {
                if (ToBoolean(args.Evaluate(i)) != all)
                {
                    return !all;
                }
            }
            return all;
        }

        /// <summary>
        /// Booleans stand for themselves, numbers are true when not zero, the strings "true" and
        /// "false" parse, and anything else (such as a condition not checked yet) is false.
        /// </summary>
        private static bool ToBoolean(object value)
        {
            switch (value)
            {
                case bool boolean:
                    return boolean;
                case string text:
                    return bool.TryParse(text, out bool parsed) && parsed;
                case IConvertible number when !(value is char):
                    return Convert.ToDouble(number, CultureInfo.InvariantCulture) != 0;
                default:
                    return false;
            }
        }
    }
}
