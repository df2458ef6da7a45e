/*
 * Asset set tying scenario assets to their data sheet and tuple types, with no members of its own.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Scenarios
{
    [CreateAssetMenu(fileName = "PCScenarioAssetSet", menuName = "PC/Scenarios/PCScenarioAssetSet")]
    public class PCScenarioAssetSet : VMAssetSet<PCScenarioAsset, PCDataScenariosSheet, PCDataScenariosTuple>
    {

    }
}
