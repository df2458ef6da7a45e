/*
 * Editor-created set type that collects content unit assets built from the content unit data sheet
 * and its tuples.
 */
using UnityEngine;
using IXRANEX;

namespace PC.ContentUnit
{
    [CreateAssetMenu(fileName = "PCContentUnitAssetSet", menuName = "PC/ContentUnit/PCContentUnitAssetSet")]
    public class PCContentUnitAssetSet : VMAssetSet<PCContentUnitAsset, PCDataContentUnitSheet, PCDataContentUnitTuple>
    {
    
    }
}
