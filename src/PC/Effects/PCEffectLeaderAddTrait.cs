/*
 * Adds the trait named by the first value to the target leader through the injected traits
 * manager's holder, passing true as the holder's final argument.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using PC.Traits;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectLeaderAddTrait", menuName = "PC/Effects/Leader/AddTrait")]
    public class PCEffectLeaderAddTrait : PCEffectLeader
    {
        [Inject]
        private PCTraitsManager TraitsManager;
        
        protected override int RequiredNumberOfValues => 1;

        /// <summary>
        /// Exactly one value is accepted because the maximum defaults to the required count of 1.
        /// </summary>
        protected override void Execute(PCEffectDescription effectDescription, IConditionLeaderContext context, PCCitizenLeader leader)
        {
            TraitsManager.TraitsHolder.AddLeaderTrait(leader, effectDescription.Values[0], true);
        }
    }
}
