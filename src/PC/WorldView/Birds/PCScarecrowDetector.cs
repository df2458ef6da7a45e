/*
 * Raises EventScarecrowDetected each time a collider whose own GameObject has a PCScarecrow enters
 * this object's trigger.
 */
using System;
using UnityEngine;

namespace PC.WorldView.Birds
{
    public class PCScarecrowDetector : MonoBehaviour
    {
        public event Action EventScarecrowDetected;

        void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PCScarecrow>())
            {
                EventScarecrowDetected?.Invoke();
            }
        }
    }
}
