// Stand-in for Zenject's LazyInject<T>: a dependency that the container resolves on the first read of Value.
namespace Zenject
{
    public class LazyInject<T>
    {
        private readonly DiContainer Container;
        private readonly object Id;
        private readonly bool Optional;
        private bool HasValue;
        private T CachedValue;

        internal LazyInject(DiContainer container, object id, bool optional)
        {
            Container = container;
            Id = id;
            Optional = optional;
        }

        /// <summary>
        /// Resolves on first read and keeps the result; an optional dependency that is still
        /// unbound reads as default and is looked up again next time.
        /// </summary>
        public T Value
        {
            get
            {
                if (!HasValue)
                {
                    object resolved = Container.Resolve(typeof(T), Id, Optional);
                    if (resolved == null)
                    {
                        return default;
                    }

                    CachedValue = (T)resolved;
                    HasValue = true;
                }

                return CachedValue;
            }
        }
    }
}
