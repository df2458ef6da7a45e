using System;

namespace PC.WorldView
{
    /// <summary>
    /// How a neighbouring tile relates to a visual piece, as flags: toggler tables store a mask per
    /// neighbour cell and 0 there means no rule. SameType is a neighbour that joins this piece;
    /// Unknown, one that does not.
    /// </summary>
    [Flags]
    public enum ENeighborVariantType
    {
        Unknown = 1 << 0,
        SameType = 1 << 1,
        Same = 1 << 2
    }
}
