using System.Collections.Generic;
using PC.Extensions;
using PC.Utils;
using IXRANEX;

namespace PC.TerrainGrid
{
    /// <summary>
    /// Container of selection statuses.
    /// </summary>
    [JsonIgnoreSerialization]
    public class PCTerrainGridSelectionStatusCollection
    {
        private List<PCTerrainGridSelectionStatus> _StatusList;

        /// <summary>
        /// Gets a read-only List of status.
        /// </summary>
        public IReadOnlyList<PCTerrainGridSelectionStatus> StatusList => _StatusList.AsReadOnly();

        public bool AutoRefresh = true;

        /// <summary>
        /// Constructs an empty PCTerrainGridSelectionStatusCollection.
        /// </summary>
        public PCTerrainGridSelectionStatusCollection()
        {
            _StatusList = new List<PCTerrainGridSelectionStatus>();
        }

        /// <summary>
        /// Adds a new status to the collection (if the collection does not already contains one of the same type or
        /// localised description).
        /// </summary>
        /// <param name="newElem">The new elem.</param>
        public void AddNewStatusIfNotPresent(PCTerrainGridSelectionStatus newElem)
        {
            // Checks if that description is already existing.
            var descriptionAlreadyExisting = _StatusList.Exists(elem =>
                elem.Type == newElem.Type || (!newElem.LocalisedDescription.IsNullOrEmpty() &&
                                              elem.LocalisedDescription == newElem.LocalisedDescription));
            
            if (!descriptionAlreadyExisting)
            {
                // Adds the new status.
                _StatusList.Add(newElem);
            }
        }

        /// <summary>
        /// Formats the status list as one string.
        /// </summary>
        /// <returns>Return the status list as a string delimited by new lines.</returns>
        public string StatusListAsOneString()
        {
            // Stays null for an empty list, so callers receive null rather than "".
            string localisedTooltip = null;
            foreach (var status in _StatusList)
            {
                // The newline is placed only between entries, e.g. two statuses give "A\nB".
                if (localisedTooltip == null)
                {
                    localisedTooltip = "";
                }
                else
                {
                    localisedTooltip += "\n";
                }
                
                // Localisation needs updating.
                if (!status.DescriptionKey.IsNullOrEmpty() && status.LocalisedDescription.IsNullOrEmpty())
                {
                    status.LocalisedDescription = status.DescriptionKey.GetTranslationFromId();
                }
                localisedTooltip += status.LocalisedDescription;
            }
            return localisedTooltip;
        }
    }
}
