/*
 * Describes something that employs citizens. It reports its slot count, whether it can have
 * workers at all, a name and a logistic point, and a primary workforce out of possibly several.
 */
using System.Collections.Generic;
using PC.Logistics;

namespace PC.Citizens
{
    public interface IWorkforceProvider
    {
        int GetWorkforceSlots();
        bool CanHaveWorkers { get; }
        string GetWorkforceProviderName { get; }
        PCLogisticPoint LogisticPoint { get; }
        PCCitizenWorkforce GetPrimaryWorkforce();
        IReadOnlyList<PCCitizenWorkforce> GetWorkforces();
    }
}
