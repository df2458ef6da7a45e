/*
 * Swaps the tribe leader for a random one and removes the previous leader from the leader pool.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeKillReplaceLeader", menuName = "PC/Effects/Tribe/KillReplaceLeader")]
    public class PCEffectTribeKillReplaceLeader : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var currentLeader = tribe.TribeLeader;
            tribe.TribeLeaderManager.ReplaceCurrentLeaderWithRandomLeader();
            // The old leader is captured before the swap; if the leader is still the same
            // afterwards, nothing is removed from the pool.
            if (tribe.TribeLeader != currentLeader)
            {
                tribe.TribeLeaderManager.RemoveLeaderFromPool(currentLeader);
            }
        }
    }
}
