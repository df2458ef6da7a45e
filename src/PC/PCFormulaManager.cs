/*
 * Resolves formula text from the formulas data sheet by ID and caches the results in the runtime
 * state. A lookup first checks the cached formulas. On a miss, it substitutes $-prefixed general
 * variables, which are themselves formula rows looked up by ID and cached separately. It then
 * replaces CustomValue and DefaultVal tokens with the matching public properties of the formula's
 * own row, using reflection. Non-empty results are stored, so later calls with the same ID skip
 * all of this work.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using static System.Text.RegularExpressions.Regex;

namespace PC
{
    [CreateAssetMenu(fileName = "PCFormulaManager", menuName = "PC/FormulaManager")]
    public class PCFormulaManager : PCManagerWithState<PCFormulaState>
    {
        [SerializeField]
        private PCDataFormulasSheet FormulasData;

        public PCDataFormulasSheet Formulas => FormulasData;

        /// <summary>
        /// Does a linear search over the sheet. It returns null when no row has the ID, and the
        /// first match when IDs repeat.
        /// </summary>
        private PCDataFormulasTuple GetFormulaDataByID(string formulaID)
        {
            return FormulasData.dataArray.FirstOrDefault(y => y.ID == formulaID);
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Returns a "not found" message string instead of null when nothing resolves, so a failure
        /// still comes back as text.
        /// </summary>
        public string TryGetFormula(string id)
        {
            var formula = "";

            // Check runtime state for cached formula result.
            if (!RuntimeState.FormulasDictionary.TryGetValue(id, out formula))
            {
                var formulaData = GetFormulaDataByID(id);

                if (formulaData != null)
                {
                    formula = formulaData.Formula;

                    // Resolve general variables.
                    foreach (Match item in Matches(formula, @"\$\w+"))
                    {
                        // Each $word token, for example $Rate, is replaced by the formula text of
                        // the row whose ID is "$Rate", dollar sign included.
                        var generalVar = "";

                        if (!RuntimeState.GeneralVariables.TryGetValue(item.Value, out generalVar))
                        {
                            generalVar = GetFormulaDataByID(item.Value)?.Formula;

                            // Only non-empty values are cached, so a missing variable is looked up
                            // again on every later uncached formula.
                            if(!ExtensionMethods.IsNullOrEmpty(generalVar))
                                RuntimeState.GeneralVariables.Add(item.Value, generalVar);
                        }

                        // An unresolved variable stays in the formula text as written.
                        if (ExtensionMethods.IsNullOrEmpty(generalVar))
                        {
                            Debug.LogWarning($"General variable with ID: {item.Value} is null or empty!!");
                            continue;
                        }

                        formula = formula.Replace(item.Value, generalVar);
                    }

                    // Only public instance properties of the row can be reached.
                    var bindingFlags = System.Reflection.BindingFlags.Instance |
                                       System.Reflection.BindingFlags.Public;

                    // Match custom val properties via reflection.
                    foreach (Match item in Matches(formula, @"(?<!\w)CustomValue\w+"))
                    {
                        // The (?<!\w) lookbehind skips tokens that follow a word character, such
                        // as xCustomValueA. Tokens with no matching property stay unchanged.
                        var property = formulaData.GetType().GetProperty(item.Value, bindingFlags);

                        if (property != null)
                        {
                            formula = formula.Replace(item.Value, property.GetValue(formulaData).ToString());
                        }
                    }

                    // Match default val properties via reflection.
                    foreach (Match item in Matches(formula, @"(?<!\w)DefaultVal\w+"))
                    {
                        // This pass runs on text that already has its variables and custom values
                        // substituted.
                        var property = formulaData.GetType().GetProperty(item.Value, bindingFlags);

                        if (property != null)
                        {
                            formula = formula.Replace(item.Value, property.GetValue(formulaData).ToString());
                        }
                    }

                    // Add would throw on a duplicate key, but this branch runs only when the ID
                    // was not already cached.
                    if (!ExtensionMethods.IsNullOrEmpty(formula))
                        RuntimeState.FormulasDictionary.Add(id, formula);
                }
            }

            // This is reached both for unknown IDs and for rows whose formula resolves to empty
            // text.
            if (ExtensionMethods.IsNullOrEmpty(formula))
            {
                return $"Formula with ID: {id} not found !!";
            }

            return formula;
        }
    }
}
