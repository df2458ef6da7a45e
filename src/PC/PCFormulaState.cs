/*
 * Runtime state holding the formula manager's two caches: resolved formulas keyed by formula ID,
 * and general variable texts keyed by their $-token.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCFormulaState : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public Dictionary<string, string> FormulasDictionary { get; private set; } = new();

        [field: SerializeField]
        public Dictionary<string, string> GeneralVariables { get; private set; } = new();
    }
}
