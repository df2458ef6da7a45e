/*
 * Adds the city flag named by the single value through the game manager's flags controller, then
 * writes a debug log naming the flag and the id of the triggering context.
 */
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenuAttribute(fileName = "EffectCityAddFlag", menuName = "PC/Effects/City/AddFlag")]
    public class PCEffectCityAddFlag : PCEffectCity
    {
        [Inject] private IGameManager GameManager;
        
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            GameManager.FlagsController().AddCityFlag(effectDescription.Values[0]);
            Debug.Log($"City flag {effectDescription.Values[0]} added during context {context.GetContextId()}");
        }
    }
}
