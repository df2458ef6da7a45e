/*
 * Casts a sphere straight down from this object and reports the first hit that carries a free,
 * active bird sitting place.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCBirdSphereCaster : SerializedMonoBehaviour
    {
        public float SphereRadius;
        public float MaxDistance = 50;
        public LayerMask LayerMask;

        /// <summary>
        /// Reused hit buffer; at most 10 hits per cast are examined, and any extra hits are
        /// dropped.
        /// </summary>
        private RaycastHit[] HitsArray = new RaycastHit[10];

        public bool TryGetSittingPlace(out PCBirdSittingPlace placeToSit)
        {
            int hitsCount = Physics.SphereCastNonAlloc(transform.position, SphereRadius, Vector3.down, HitsArray, MaxDistance, LayerMask);

            for (int i = 0; i < hitsCount; i++)
            {
                RaycastHit hit = HitsArray[i];
                // Checks the hit transform and its children; the first hit in buffer order with an
                // unoccupied, active place wins.
                placeToSit = hit.transform.GetComponentInChildren<PCBirdSittingPlace>();
                if (placeToSit && !placeToSit.IsOccupied() && placeToSit.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }

            placeToSit = null;
            return false;
        }
    }
}
