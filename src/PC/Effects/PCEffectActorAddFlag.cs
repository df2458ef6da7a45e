/*
 * Scriptable effect asset that, when run for an actor, adds to that actor the flag named by its
 * single configured value through the injected game manager's flags controller.
 */
using JetBrains.Annotations;
using PC.Actors;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectActorAddFlag", menuName = "PC/Effects/Actor/AddFlag")]
	public class PCEffectActorAddFlag : PCEffectActor
	{
		[Inject] private IGameManager IGameManager;
		
		protected override int RequiredNumberOfValues => 1;

		protected override void Execute(PCEffectDescription effectDescription, IConditionActorContext context, PCActorInstance actor)
		{
			IGameManager.FlagsController().AddActorFlag(actor, effectDescription.Values[0]);
		}
	}
}
