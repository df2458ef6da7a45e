namespace IXRANEX
{
    /// <summary>
    /// A parent for objects that the save leaves out: the object itself is never written.
    /// </summary>
    [JsonIgnoreClassSerialization]
    public class VMSerializationIgnoredScriptableObject : VMSerializableScriptableObject
    {
    }
}
