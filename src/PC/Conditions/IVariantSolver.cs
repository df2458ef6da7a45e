/*
 * Selects one of VariantsCount condition variants through SetResults and exposes the chosen
 * conditions. It can also validate counts and compare itself with another solver, and
 * VariantIterator is write-only.
 */
using System.Collections.Generic;

namespace PC.Conditions
{
    public interface IVariantSolver
    {
        void SetResults(int variantIndex);
        IReadOnlyCollection<PCConditionDescription> SelectedConditions { get; }
        int VariantsCount { get; }
        bool ValidateCounts();
        void ClearConditionContext();
        int VariantIterator { set; }        

        bool Compare(IVariantSolver solver);
    }
}
