using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXRANEX
{
    /// <summary>
    /// The game data of a save: the JSON of each object by id, the ids grouped by type name, the
    /// ids of the roots, and for each referenced asset its name and type.
    /// </summary>
    public class VMSerializationSaveData
    {
        public class AssetDescription
        {
            public string Name;
            public string Type;

            public AssetDescription()
            {
            }

            public AssetDescription(string name, string type)
            {
                Name = name;
                Type = type;
            }
        }

        public List<string> RootsId = new List<string>();

        public Dictionary<string, string> SerializeId2Json = new Dictionary<string, string>();

        /// <summary>
        /// Written as Type2SerializeIds, and built back from it on load.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> SerializeId2Type = new Dictionary<string, string>();

        public Dictionary<string, List<string>> Type2SerializeIds = new Dictionary<string, List<string>>();

        public Dictionary<string, AssetDescription> SerializeId2AssetDescription = new Dictionary<string, AssetDescription>();
    }
}
