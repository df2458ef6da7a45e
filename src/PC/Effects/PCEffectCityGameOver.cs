/*
 * Ends the game through the injected game manager each time the effect runs, and reads no values
 * from the effect description.
 */
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityGameOver", menuName = "PC/Effects/City/GameOver")]
    public class PCEffectCityGameOver : PCEffectCity
    {
        [Inject] private IGameManager GameManager;


        protected override int RequiredNumberOfValues => 0;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            GameManager.InvokeGameOver();
        }
    }
}
