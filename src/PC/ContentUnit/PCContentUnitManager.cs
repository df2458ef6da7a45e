/*
 * Editor-configured manager that holds the content unit asset set and, in Initialize, hands it to
 * its runtime state, which builds the per-sequence unit lists that text lookups read.
 */
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.ContentUnit
{
    [CreateAssetMenu(fileName = "PCContentUnitManager", menuName = "PC/PCContentUnitManager")]
    public class PCContentUnitManager : PCManagerWithState<PCContentUnitManagerState>
    {
        [SerializeField] private PCContentUnitAssetSet ContentUnitAssetSet;
        public PCContentUnitAssetSet ContentUnitSet => ContentUnitAssetSet;

        public void Initialize()
        {
            RuntimeState.Initialize(ContentUnitAssetSet);
        }
        
        public const string ContentSequenceKey = "ContentSequence.";
        
    }
}
