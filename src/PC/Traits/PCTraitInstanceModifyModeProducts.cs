/*
 * Adds or removes a produced resources modifier on each affected mode, using the int value at the
 * same position as that mode in AffectedModes.
 */
namespace PC.Traits
{
    public class PCTraitInstanceModifyModeProducts : PCTraitInstanceModifyModeFeature
    {
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            var index = 0;
            foreach (var mode in AffectedModes)
            {
                mode.ModeTraitsManager.TraitModifyProducedResources(IntValues[index], activate);
                index++;
            }
        }
    }
}
