/*
 * Holds a read-only list of citizens tied to a logistic point. It raises events that pass both
 * itself and the citizen when one is added or removed.
 */
using System;
using System.Collections.Generic;
using PC.Logistics;

namespace PC.Citizens
{
    public interface ICitizensHolder
    {
        PCLogisticPoint LogisticPoint { get; }
        IReadOnlyList<PCCitizen> Citizens { get; }
        event Action<ICitizensHolder, PCCitizen> EventCitizenAdded;
        event Action<ICitizensHolder, PCCitizen> EventCitizenRemoved;
    }
}
