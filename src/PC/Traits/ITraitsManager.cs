using System.Collections.Generic;
using IXRANEX;

namespace PC.Traits
{
    /// <summary>
    /// Finds traits by id, creates their instances and switches them on and off. TraitsHolder keeps
    /// the instances per source (laws, statuses, leaders, tribes and so on).
    /// </summary>
    public interface ITraitsManager
    {
        PCTraitsAssetSet TraitsSet { get; }

        PCTraitsHolder TraitsHolder { get; }

        void Initialize();

        bool TryGetTraitById(string id, out PCTrait trait, bool excludeChildTraits = false);

        PCTraitInstance CreateTraitInstance(VMSerializableScriptableObject parent, PCTrait trait, ETraitActivatorType activatorType, string activatorID);

        void ActivateTrait(PCTraitInstance trait);

        void ActivateTraits(List<PCTraitInstance> traits);

        void DeactivateTrait(PCTraitInstance trait);

        void DeactivateTraits(List<PCTraitInstance> traits);

        void RefreshTraits();
    }
}
