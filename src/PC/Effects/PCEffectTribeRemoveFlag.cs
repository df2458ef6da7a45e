/*
 * Removes a tribe flag, named by the first description value, through the flags controller of the
 * injected game manager.
 */
using PC.Citizens;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeRemoveFlag", menuName = "PC/Effects/Tribe/RemoveFlag")]
    public class PCEffectTribeRemoveFlag : PCEffectTribe
    {
        /// <summary>
        /// Zenject fills this field, and Execute calls into it, so injection must happen before the
        /// effect runs.
        /// </summary>
        [Inject]
        private IGameManager IGameManager;
        
        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            IGameManager.FlagsController().RemoveTribeFlag(tribe, effectDescription.Values[0]);
        }
    }
}
