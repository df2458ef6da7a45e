/*
 * Counterpart of the add-flag effect: when run for an actor, it removes from that actor the flag
 * named by its one configured value through the game manager's flags controller.
 */
using JetBrains.Annotations;
using PC.Actors;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectActorRemoveFlag", menuName = "PC/Effects/Actor/RemoveFlag")]
	public class PCEffectActorRemoveFlag : PCEffectActor
	{
		[Inject] private IGameManager IGameManager;
		
		protected override int RequiredNumberOfValues => 1;

		protected override void Execute(PCEffectDescription effectDescription, IConditionActorContext context, PCActorInstance actor)
		{
			IGameManager.FlagsController().RemoveActorFlag(actor, effectDescription.Values[0]);
		}
	}
}
