using UnityEngine;
using Zenject;

namespace IXRANEX
{
    /// <summary>
    /// The MonoBehaviour counterpart of VMGenericFactory: clones a prefab under a parent and fills
    /// the [Inject] members of the clone's behaviours from the container.
    /// </summary>
    public class GenericMonoFactory
    {
        [Inject]
        private DiContainer Container;

        public T Create<T>(T prefab, Transform parent = null) where T : Component
        {
            return Container.InstantiatePrefabForComponent<T>(prefab, parent);
        }
    }
}
