/*
 * Registry contract for deposit groups: groups are registered and unregistered, listed, and
 * queried for whether a building belongs to any of them.
 */
using System.Collections.Generic;

namespace PC.Buildings
{
    public interface IDepositGroupManager
    {
        void RegisterGroup(IDepositGroup group);
        void UnregisterGroup(IDepositGroup group);
        bool IsInAnyGroup(PCBuildingInstance building);
        IReadOnlyCollection<IDepositGroup> Groups { get; }
    }
}
