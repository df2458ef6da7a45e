/*
 * Exposes a serialized list of decoration objects to other code, which receives the list itself
 * rather than a copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PC.WorldView
{
    public class PCVisibleObjectDecorationsController : MonoBehaviour
    {
        [SerializeField]
        private List<GameObject> DecorationObjects = new List<GameObject>();

        public List<GameObject> GetDecorationObjects()
        {
            return DecorationObjects;
        }
    }
}
