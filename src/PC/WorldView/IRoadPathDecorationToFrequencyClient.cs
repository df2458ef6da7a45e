namespace PC.WorldView
{
    /// <summary>
    /// An owner of a RoadPathDecorationToFrequency map.
    /// </summary>
    public interface IRoadPathDecorationToFrequencyClient
    {
    }
}
