/*
 * Adds or removes an unskilled work slot modifier on each affected mode, using the int value at
 * the same position as that mode.
 */
namespace PC.Traits
{
    public class PCTraitInstanceModifyUnskilledWorkSlots : PCTraitInstanceModifyModeFeature
    {
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            var index = 0;
            foreach (var mode in AffectedModes)
            {
                mode.ModeTraitsManager.TraitModifyUnskilledWorkSlots(IntValues[index], activate);
                index++;
            }
        }
    }
}
