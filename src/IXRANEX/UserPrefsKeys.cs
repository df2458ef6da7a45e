namespace IXRANEX
{
    /// <summary>
    /// Base of the classes that list the user's preference keys.
    /// </summary>
    public class UserPrefsKeys
    {
    }
}
