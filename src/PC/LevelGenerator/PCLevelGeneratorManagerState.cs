/*
 * An empty serializable state object for the level generator manager.
 */
using IXRANEX;

namespace PC.LevelGenerator
{
    public class PCLevelGeneratorManagerState : VMSerializableScriptableObject
    {
    }
}
