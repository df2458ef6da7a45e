using IXRANEX;

namespace PC.TerrainGrid
{
    /// <summary>
    /// Represents a Selection Status.
    /// </summary>
    [JsonIgnoreSerialization]
    public class PCTerrainGridSelectionStatus
    {
        /// <summary>
        /// Type of Status
        /// </summary>
        public StatusType Type;
        
        /// <summary>
        /// Status description key
        /// </summary>
        public string DescriptionKey;
        
        /// <summary>
        /// Status localised description
        /// </summary>
        public string LocalisedDescription;

        /// <summary>
        /// Constructs a new PCTerrainGridSelectionStatus.
        /// </summary>
        /// <param name="descriptionKey">The localised description key of the status.</param>
        /// <param name="localisedDescription">The localised description of the status.</param>
        /// <param name="type">The type of the status.</param>
        public PCTerrainGridSelectionStatus(string descriptionKey, string localisedDescription, StatusType type)
        {
            // LocalisedDescription may be empty; it is filled in from DescriptionKey when the
            // collection is formatted.
            DescriptionKey = descriptionKey;
            LocalisedDescription = localisedDescription;
            Type = type;
        }
        
        /// <summary>
        /// Each type is allowed once in a collection, because duplicates are filtered by type.
        /// </summary>
        public enum StatusType
        {
            NoWarehouseInRange,
            NoResidenceInRange,
            /// <summary>
            /// Any status that is not one of the range warnings.
            /// </summary>
            Other
        }
    }
}
