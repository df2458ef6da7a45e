/*
 * Adds the flag named by the first value to the target leader through the injected game manager's
 * flags controller.
 */
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectLeaderAddFlag", menuName = "PC/Effects/Leader/AddFlag")]
    public class PCEffectLeaderAddFlag : PCEffectLeader
    {
        [Inject] private IGameManager IGameManager;
        
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionLeaderContext context, PCCitizenLeader leader)
        {
            // The flag name is passed as written, with no parsing or check here.
            IGameManager.FlagsController().AddLeaderFlag(leader, effectDescription.Values[0]);
        }
    }
}
