namespace IXRANEX
{
    /// <summary>
    /// The MonoBehaviour counterpart of VMGenericFactory, which the terrain grid is given.
    /// </summary>
    public class GenericMonoFactory
    {
    }
}
