/*
 * Passes each affected mode the FloatValues entry at the same position, together with the
 * activation flag, as its production points modifier.
 */
using PC.Buildings;

namespace PC.Traits
{
	public class PCTraitInstanceModifyBuildingProductionTime : PCTraitInstanceModifyModeFeature
	{
		protected override void TraitAction(bool activate)
		{
			base.TraitAction(activate);

			var index = 0;
			foreach (var mode in AffectedModes)
			{
				var productionTime = FloatValues[index];
				mode.ModeTraitsManager.SetProductionPointsModifier(productionTime, activate);
				index++;
			}
		}
	}
}
