namespace IXRANEX
{
    /// <summary>
    /// Base of the event assets: an event is a ScriptableObject that scene objects and managers
    /// share, and raising it calls everyone subscribed to its Event.
    /// </summary>
    [JsonIgnoreSerialization]
    public abstract class VMEventAbstractBase : VMScriptableObject
    {
    }
}
