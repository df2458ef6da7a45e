// Stand-in for Zenject's binding record: what one Bind... chain registered in a DiContainer.
using System;
using System.Collections.Generic;

namespace Zenject
{
    internal class BindingInfo
    {
        public readonly List<Type> ContractTypes = new List<Type>();
        public object Id;

        /// <summary>
        /// Type to build; null builds the contract type that was asked for.
        /// </summary>
        public Type ConcreteType;

        public bool HasInstance;
        public object Instance;

        /// <summary>
        /// AsSingle: build once and hand out the same object; otherwise a new one each time.
        /// </summary>
        public bool IsCached;
        public bool HasCachedValue;
        public object CachedValue;
        public bool IsBuilding;

        /// <summary>
        /// FromResolveGetter: read the value from another resolved object each time it is asked for.
        /// </summary>
        public Func<DiContainer, object> Getter;
    }
}
