namespace PC.Citizens
{
    /// <summary>
    /// Two axes, old against new world and liberty against autocracy.
    /// </summary>
    public enum EIdeologyType
    {
        OldWorld,
        Liberty,
        NewWorld,
        Autocracy,
    }

    /// <summary>
    /// The four values are the pairs of the two ideology axes, with None first.
    /// </summary>
    public enum EIdeologyCombinationType
    {
        None,
        OldWorldAutocracy,
        OldWorldLiberty,
        NewWorldAutocracy,
        NewWorldLiberty,
        /// <summary>
        /// Two ideologies that do not pair a world ideology with a government ideology.
        /// </summary>
        Null,
    }
}
