/*
 * Marks a box-shaped decoration area with an index. Initialize stores the index, caches the
 * BoxCollider and sets a 100 × 50 × 100 scale, and GetIndex returns -1 until then.
 */
using UnityEngine;
using Sirenix.OdinInspector;
using PC.TerrainGrid;

namespace PC.WorldView
{
    [RequireComponent(typeof(BoxCollider))]
    [ExecuteInEditMode]
    public class PCWorldDecorationsArea : SerializedMonoBehaviour
    {
        public BoxCollider ThisBoxCollider;

        public int GetIndex()
        {
            return Index;
        }

        [HideInInspector]
        private int Index = -1;

        public void Initialize(int index)
        {
            this.Index = index;
            this.ThisBoxCollider = GetComponent<BoxCollider>();
            transform.localScale = new Vector3(100, 50, 100);
        }
    }
}
