namespace IXRANEX
{
    /// <summary>
    /// The name under which one preference of type T is stored.
    /// </summary>
    public class UserPrefsKeys<T> : UserPrefsKeys
    {
        public UserPrefsKeys(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
