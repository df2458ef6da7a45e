/*
 * Toggles the perk lock of each affected building mode after the base step: activation locks modes
 * that are unlocked, and deactivation unlocks modes that are locked.
 */
namespace PC.Traits
{
    public class PCTraitInstanceRemoveMode : PCTraitInstanceModifyModeFeature
    {
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            foreach (var mode in AffectedModes)
            {
                if (activate)
                {
                    if (!mode.IsPerkLocked())
                    {
                        mode.LockPerkState();
                    }
                }
                else if (mode.IsPerkLocked())
                {
                    mode.UnlockPerkState();
                }
            }
        }
    }
}
