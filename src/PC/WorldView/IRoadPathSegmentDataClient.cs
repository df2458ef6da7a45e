namespace PC.WorldView
{
    /// <summary>
    /// An owner of road path segment data, kept on each RoadPathSegmentData as a Unity object.
    /// </summary>
    public interface IRoadPathSegmentDataClient
    {
    }
}
