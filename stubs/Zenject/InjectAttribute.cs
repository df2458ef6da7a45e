// Stand-in for Zenject's [Inject] attribute: marks fields, properties, methods, constructors and parameters to fill from the container.
using System;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method
        | AttributeTargets.Constructor | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
        /// <summary>
        /// Binding id to resolve by; null resolves the binding made without an id.
        /// </summary>
        public object Id { get; set; }

        /// <summary>
        /// When true a missing binding leaves the member as it was instead of failing.
        /// </summary>
        public bool Optional { get; set; }
    }
}
