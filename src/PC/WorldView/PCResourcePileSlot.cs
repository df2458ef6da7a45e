/*
 * Inspector data only: a preferred resource ID and a list of GameObjects to toggle, with no
 * behaviour of its own.
 */
namespace PC.WorldView
{
    using UnityEngine;
    using System;
    using System.Collections.Generic;

    public class PCResourcePileSlot : MonoBehaviour
    {
        [SerializeField] public String PreferredResourceID;

        
        [SerializeField] public List<GameObject> GameObjectsToToggle = new ();
    }
}
