/*
 * Removes the city flag named by the single value through the game manager's flags controller,
 * without first checking that the flag is set.
 */
using PC.Conditions;
using PC.Extensions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityRemoveFlag", menuName = "PC/Effects/City/RemoveFlag")]
    public class PCEffectCityRemoveFlag : PCEffectCity
    {
        [Inject] private IGameManager IGameManager;

        protected override int RequiredNumberOfValues => 1;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            IGameManager.FlagsController().RemoveCityFlag(effectDescription.Values[0]);
        }
    }
}
