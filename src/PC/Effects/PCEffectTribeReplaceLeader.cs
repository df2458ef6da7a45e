/*
 * Adds a leader built from the asset id in the first value to the tribe's leader pool, then tries
 * to make that leader the current one.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeReplaceLeader", menuName = "PC/Effects/Tribe/ReplaceLeader")]
    public class PCEffectTribeReplaceLeader : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            var leader = tribe.TribeLeaderManager.AddLeaderToPoolByAssetId(effectDescription.Values[0]);
            // A null leader from the pool call leaves the current leader in place, and the result
            // of the change attempt is not checked.
            if (leader != null)
            {
                tribe.TribeLeaderManager.TryChangeTribeLeader(leader);
            }
        }
    }
}
