/*
 * Declares an empty instance type over PCMapRulesetAsset and its ruleset data tuple.
 */
using UnityEngine;
using IXRANEX;

namespace PC.LevelGenerator
{
    public class PCMapRuleset : VMAssetInstance<PCMapRulesetAsset, PCDataMapRulesetTuple, PCMapRuleset>
    {
    }
}
