/*
 * Replaces the target leader's tribe's current leader with a random one; the leader resolved from
 * the context only supplies the tribe.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectLeaderReplaceWithRandom", menuName = "PC/Effects/Leader/ReplaceWithRandom")]
    public class PCEffectLeaderReplaceWithRandom : PCEffectLeader
    {
        /// <summary>
        /// Zero is also the maximum by default, so a description that carries any value fails the
        /// count check and nothing is replaced.
        /// </summary>
        protected override int RequiredNumberOfValues => 0;

        protected override void Execute(PCEffectDescription effectDescription, IConditionLeaderContext context, PCCitizenLeader leader)
        {
            leader.Tribe.TribeLeaderManager.ReplaceCurrentLeaderWithRandomLeader();
        }
    }
}
