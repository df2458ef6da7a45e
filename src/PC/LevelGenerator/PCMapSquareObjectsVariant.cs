/*
 * A selectable variant that can hold nested variants of its own.
 */
using UnityEngine;

namespace PC.LevelGenerator
{
    public class PCMapSquareObjectsVariant : PCMapSquareObjectsVariantsHolder
    {
        /// <summary>
        /// Keeps this variant active whichever sibling is chosen, and when its holder is
        /// deactivated.
        /// </summary>
        public bool ThisShouldBeAlwaysActive;
    }
}
