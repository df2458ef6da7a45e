/*
 * Signals story completion through the injected game manager each time the effect runs; no values
 * are read from the description.
 */
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityStoryComplete", menuName = "PC/Effects/City/StoryComplete")]
    public class PCEffectCityStoryComplete : PCEffectCity
    {
        [Inject] private IGameManager GameManager;


        protected override int RequiredNumberOfValues => 0;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            GameManager.InvokeStoryComplete();
        }
    }
}
