namespace IXRANEX
{
    /// <summary>
    /// Top object of a serializable tree; managers hang their objects under it.
    /// </summary>
    public class VMRoot : VMSerializableScriptableObject
    {
    }
}
