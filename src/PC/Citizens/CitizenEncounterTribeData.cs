/*
 * Mutable serializable state whose public fields track suggested tribe counts and encounter
 * display flags, with any code free to change them.
 */
using System;

namespace PC.Citizens
{
    [Serializable]
    public class CitizenEncounterTribeData
    {
        public int LastSuggestedTribesCountByBracket;
        public bool ShowTravelersAtEncounter;
        public bool IsFirstEncounterAfterReachedBracket;

        public CitizenEncounterTribeData()
        {
            // A new instance starts with a count of one and both flags off.
            LastSuggestedTribesCountByBracket = 1;
            ShowTravelersAtEncounter = false;
            IsFirstEncounterAfterReachedBracket = false;
        }
    }
}
