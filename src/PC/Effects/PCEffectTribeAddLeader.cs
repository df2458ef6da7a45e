/*
 * Adds a leader to the target tribe's leader pool by the asset ID given as the first value; the
 * current leader is not changed here.
 */
using PC.Conditions;
using PC.Citizens;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddLeader", menuName = "PC/Effects/Tribe/AddLeader")]
    public class PCEffectTribeAddLeader : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            string idToAdd = effectDescription.Values[0];

            tribe.TribeLeaderManager.AddLeaderToPoolByAssetId(idToAdd);
        }
    }
}
