// Stand-in for Rewired's ActionElementMap (Rewired): the binding of one action to one key.
using UnityEngine;

namespace Rewired
{
    public class ActionElementMap
    {
        public ActionElementMap(string actionName, KeyCode keyCode)
        {
            this.actionName = actionName;
            this.keyCode = keyCode;
        }

        public string actionName { get; }

        public KeyCode keyCode { get; set; }
    }
}
