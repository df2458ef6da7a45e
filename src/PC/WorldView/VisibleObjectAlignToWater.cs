/*
 * On Awake, moves the object to the water's shallow level plus ToWaterOffset, or deactivates it
 * when it sits above that level.
 */
using System;
using UnityEngine;

namespace PC.WorldView
{
    [Serializable]
    public class VisibleObjectAlignToWater : MonoBehaviour
    {
        public PCWaterManager WaterManager = null;
        public float ToWaterOffset = 0.05f;
        public bool ShowOnlyIfCollideWithWater = false;

        public BoxCollider BoundsCollider = null;

        void Awake()
        {
            // WaterManager must be assigned before Awake, or this throws.
            float waterLevel = this.WaterManager.ShallowWaterLevel;

            bool boundsContainsWaterLevel = false;
            if(ShowOnlyIfCollideWithWater && BoundsCollider)
            {
                Bounds bounds = BoundsCollider.bounds;
                boundsContainsWaterLevel = (bounds.min.y <= waterLevel && bounds.max.y >= waterLevel);
            }
            
            // Example with waterLevel 0: y 0.5 and no straddling bounds deactivates the object; y
            // -1 moves it to y 0.05.
            if(!boundsContainsWaterLevel && gameObject.transform.position.y > waterLevel)
            {
                gameObject.SetActive(false);
                return;
            }

            Vector3 onWaterPosition = transform.position;
            onWaterPosition.y = waterLevel + ToWaterOffset;
            transform.position = onWaterPosition;
        }
    }
}
