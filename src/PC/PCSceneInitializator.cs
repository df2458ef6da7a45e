using System.Collections.Generic;
using UnityEngine;

namespace PC
{
    /// <summary>
    /// The game scene's initializer: objects placed in the scene (roads, structure blocks) queue
    /// themselves while they prepare for the game, and are initialized on the next frame of the
    /// running game, once the grid and managers they read are in place.
    /// </summary>
    public class PCSceneInitializator : MonoBehaviour, ISceneInitializator
    {
        private readonly List<ISceneInitializable> Queue = new List<ISceneInitializable>();

        public void RegisterToInitialize(ISceneInitializable initializable)
        {
            if (initializable != null && !Queue.Contains(initializable))
            {
                Queue.Add(initializable);
            }
        }

        /// <summary>
        /// Initializes everything queued so far; an object queued while this runs waits for the
        /// next call.
        /// </summary>
        public void InitializeQueued()
        {
            if (Queue.Count == 0)
            {
                return;
            }
            List<ISceneInitializable> queued = new List<ISceneInitializable>(Queue);
            Queue.Clear();
            foreach (ISceneInitializable initializable in queued)
            {
                initializable.TryInitialize();
            }
        }

        private void Update()
        {
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
            {
                InitializeQueued();
            }
        }
    }
}
