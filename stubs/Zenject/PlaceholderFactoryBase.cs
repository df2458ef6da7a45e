// Stand-in for Zenject's PlaceholderFactoryBase<TValue>: a factory whose products the container builds and injects.
using System.Collections.Generic;

namespace Zenject
{
    public abstract class PlaceholderFactoryBase<TValue>
    {
        [Inject]
        private DiContainer Container = null;

        /// <summary>
        /// Builds a new TValue through the container that made or injected this factory, handing it
        /// the extra arguments by type.
        /// </summary>
        protected TValue CreateInternal(List<TypeValuePair> extraArgs)
        {
            if (Container == null)
            {
                throw new ZenjectException("Factory '" + DiContainer.PrettyName(GetType())
                    + "' has no container: it must be resolved or injected by a DiContainer before Create.");
            }

            return (TValue)Container.InstantiateExplicit(typeof(TValue), extraArgs);
        }
    }
}
