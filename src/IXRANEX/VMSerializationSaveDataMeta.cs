using System.Collections.Generic;

namespace IXRANEX
{
    /// <summary>
    /// The meta block of a save: key and value texts that can be read without the game data.
    /// </summary>
    public class VMSerializationSaveDataMeta
    {
        public Dictionary<string, string> Meta = new Dictionary<string, string>();
    }
}
