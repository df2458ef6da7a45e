/*
 * Destroys the assigned visual placeholder object when enabled during play, and leaves it in place
 * in edit mode.
 */
using UnityEngine;

namespace PC
{
    public class PCClosedTerrainBlockComponent : MonoBehaviour
    {
        [SerializeField]
        private GameObject VisualPlaceholder;

        void OnEnable()
        {
            if (Application.isPlaying && VisualPlaceholder)
            {
                Destroy(VisualPlaceholder);
            }
        }
    }
}
