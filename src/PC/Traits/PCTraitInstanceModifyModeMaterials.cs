/*
 * Adds or removes a materials modifier on each affected mode, using the int value at the same
 * position as that mode in AffectedModes.
 */
namespace PC.Traits
{
    public class PCTraitInstanceModifyModeMaterials : PCTraitInstanceModifyModeFeature
    {
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            var index = 0;
            foreach (var mode in AffectedModes)
            {
                mode.ModeTraitsManager.TraitModifyMaterials(IntValues[index], activate);
                index++;
            }
        }
    }
}
