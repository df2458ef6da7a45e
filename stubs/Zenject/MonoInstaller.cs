// Stand-in for Zenject's MonoInstaller: a MonoBehaviour that adds its bindings to the container that injected it.
using UnityEngine;

namespace Zenject
{
    public abstract class MonoInstaller : MonoBehaviour
    {
        [Inject]
        protected DiContainer Container { get; private set; }

        public abstract void InstallBindings();
    }
}
