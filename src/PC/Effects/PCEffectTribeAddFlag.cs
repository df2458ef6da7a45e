/*
 * Adds the first value, as a string, as a flag on the target tribe through the flags controller of
 * the injected game manager.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddFlag", menuName = "PC/Effects/Tribe/AddFlag")]
    public class PCEffectTribeAddFlag : PCEffectTribe
    {
        [Inject] private IGameManager IGameManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            IGameManager.FlagsController().AddTribeFlag(tribe, effectDescription.Values[0]);
        }
    }
}
