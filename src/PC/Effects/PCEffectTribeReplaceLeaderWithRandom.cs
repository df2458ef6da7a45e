/*
 * Replaces the tribe's current leader with a random one through its leader manager; it takes no
 * description values and writes no log here.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeReplaceLeaderWithRandom", menuName = "PC/Effects/Tribe/ReplaceLeaderWithRandom")]
    public class PCEffectTribeReplaceLeaderWithRandom : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            tribe.TribeLeaderManager.ReplaceCurrentLeaderWithRandomLeader();
        }
    }
}
