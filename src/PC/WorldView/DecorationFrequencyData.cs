using System;

namespace PC.WorldView
{
    /// <summary>
    /// How often a road path decoration is shown: only when the path's segment count is a multiple
    /// of Step; 0 hides it.
    /// </summary>
    [Serializable]
    public class DecorationFrequencyData
    {
        public int Step;
    }
}
