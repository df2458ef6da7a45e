// Stand-in for Zenject's binder chain (WithId, To, FromInstance, AsSingle...) returned by DiContainer.Bind.
using System;

namespace Zenject
{
    /// <summary>
    /// Each step sets a field on one shared binding and returns this same binder, so steps can come
    /// in any order, unlike Zenject, whose step methods return narrower binder types that limit the
    /// order.
    /// </summary>
    public class ConcreteIdBinder
    {
        private readonly DiContainer Container;
        private readonly BindingInfo Binding;

        internal ConcreteIdBinder(DiContainer container, BindingInfo binding)
        {
            Container = container;
            Binding = binding;
        }

        public ConcreteIdBinder WithId(object id)
        {
            Binding.Id = id;
            return this;
        }

        public ConcreteIdBinder To(Type concreteType)
        {
            foreach (Type contractType in Binding.ContractTypes)
            {
                if (!contractType.IsAssignableFrom(concreteType))
                {
                    throw new ZenjectException("Cannot bind '" + DiContainer.PrettyName(contractType) + "' to '"
                        + DiContainer.PrettyName(concreteType) + "': it does not derive from or implement it.");
                }
            }

            Binding.ConcreteType = concreteType;
            return this;
        }

        public ConcreteIdBinder FromInstance(object instance)
        {
            if (instance == null)
            {
                throw new ZenjectException("FromInstance was given null for '"
                    + DiContainer.PrettyName(Binding.ContractTypes[0]) + "'.");
            }

            foreach (Type contractType in Binding.ContractTypes)
            {
                if (!contractType.IsInstanceOfType(instance))
                {
                    throw new ZenjectException("Instance of '" + DiContainer.PrettyName(instance.GetType())
                        + "' cannot be bound as '" + DiContainer.PrettyName(contractType) + "'.");
                }
            }

            Binding.HasInstance = true;
            Binding.Instance = instance;
            Container.QueueForInject(instance);
            return this;
        }

        /// <summary>
        /// Hands out what the getter reads from the resolved TObj, read again on every request.
        /// </summary>
        public ConcreteIdBinder FromResolveGetter<TObj>(Func<TObj, object> getter)
        {
            Binding.Getter = container => getter(container.Resolve<TObj>());
            return this;
        }

        public ConcreteIdBinder AsSingle()
        {
            Binding.IsCached = true;
            return this;
        }

        public ConcreteIdBinder AsTransient()
        {
            Binding.IsCached = false;
            return this;
        }
    }
}
