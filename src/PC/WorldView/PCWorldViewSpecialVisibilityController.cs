/*
 * Toggles two serialized object lists in opposite directions: Activate hides ObjectsToDeactivate
 * and shows ObjectsToActivate, and Deactivate does the reverse.
 */
using System.Collections.Generic;
using UnityEngine;


namespace PC.WorldView
{
    public class PCWorldViewSpecialVisibilityController : MonoBehaviour
    {
        [SerializeField]
        List<GameObject> ObjectsToActivate = new List<GameObject>();

        [SerializeField]
        List<GameObject> ObjectsToDeactivate = new List<GameObject>();


        public void Activate()
        {
            foreach (var obj in ObjectsToDeactivate)
            {
                obj.TrySetActive(false);
            }

            // This loop runs after the hiding loop, so an object listed in both lists ends up
            // active. Deactivate also shows its second list last, with the same result.
            foreach (var obj in ObjectsToActivate)
            {
                obj.TrySetActive(true);
            }
        }


        public void Deactivate()
        {
            foreach (var obj in ObjectsToActivate)
            {
                obj.TrySetActive(false);
            }

            foreach (var obj in ObjectsToDeactivate)
            {
                obj.TrySetActive(true);
            }
        }
    }
}
