using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.PCInput
{
    /// <summary>
    /// One player-rebindable input action: the keyboard map index to button map index pairs of its
    /// primary and secondary bindings, the preference keys they are saved under, and the default
    /// and current keys of each.
    /// </summary>
    public class PCInputActionBindingHelper
    {
        public string ActionName { get; }

        /// <summary>
        /// Keyboard map index to button map index in that map.
        /// </summary>
        public Dictionary<int, int> CategoryAndActionIdsPrimary { get; }
        public Dictionary<int, int> CategoryAndActionIdsSecondary { get; }

        public UserPrefsKeys<string> UserPrefKeysPrimary { get; }
        public UserPrefsKeys<string> UserPrefKeysSecondary { get; }

        /// <summary>
        /// Localization key of the action's name in the key bindings menu.
        /// </summary>
        public string NameKey { get; }
        public InputUICategory Category { get; }

        public KeyCode DefaultKeyCodePrimary { get; set; }
        public KeyCode DefaultKeyCodeSecondary { get; set; }
        public KeyCode CurrentKeyCodePrimary { get; set; }
        public KeyCode CurrentKeyCodeSecondary { get; set; }

        public PCInputActionBindingHelper(string actionName,
            Dictionary<int, int> categoryAndActionIdsPrimary, UserPrefsKeys<string> userPrefKeysPrimary,
            Dictionary<int, int> categoryAndActionIdsSecondary, UserPrefsKeys<string> userPrefKeysSecondary,
            string nameKey, InputUICategory category)
        {
            ActionName = actionName;
            CategoryAndActionIdsPrimary = categoryAndActionIdsPrimary;
            UserPrefKeysPrimary = userPrefKeysPrimary;
            CategoryAndActionIdsSecondary = categoryAndActionIdsSecondary;
            UserPrefKeysSecondary = userPrefKeysSecondary;
            NameKey = nameKey;
            Category = category;
        }
    }
}
