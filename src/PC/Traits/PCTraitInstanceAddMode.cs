/*
 * Toggles the perk lock of each affected building mode after the base step updates the modes'
 * traits managers: activation unlocks modes that are locked, and deactivation locks modes that are
 * unlocked.
 */
namespace PC.Traits
{
    public class PCTraitInstanceAddMode : PCTraitInstanceModifyModeFeature
    {
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            foreach (var mode in AffectedModes)
            {
                if (activate)
                {
                    if (mode.IsPerkLocked())
                    {
                        mode.UnlockPerkState();
                    }
                }
                else if (!mode.IsPerkLocked())
                {
                    mode.LockPerkState();
                }
            }
        }
    }
}
