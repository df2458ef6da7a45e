/*
 * Changes the global speed of tribe relation changes by FloatValues[0] through the injected
 * relation manager. Activation needs community scale and conditions that target neither clusters
 * nor tribes. Only the global TraitAction is overridden.
 */
using PC.Citizens;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
	public class PCTraitInstanceModifyRelationChangeSpeed : PCTraitInstance
	{
		[Inject]
		private PCCitizenTribeRelationManager RelationsManager;

		protected override bool CanBeActivated()
		{
			if (ConditionsTargetClusters || ConditionsTargetTribes)
			{
				return false;
			}
			if (TraitScale != PCDataTraitsTuple.EScale.Community)
			{
				return false;
			}
			return true;
		}

		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);
			RelationsManager.ChangeRelationChangeSpeedModifier(FloatValues[0], activate);
		}
	}
}
