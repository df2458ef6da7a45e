// Stand-in for Odin's type helpers (Sirenix.Utilities.TypeExtensions): InheritsFrom.
using System;

namespace Sirenix.Utilities
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True when the type is, derives from or implements baseType; an open generic baseType
        /// matches any of its constructed forms in the type's base chain or interfaces.
        /// </summary>
        public static bool InheritsFrom(this Type type, Type baseType)
        {
            if (baseType.IsAssignableFrom(type))
            {
                return true;
            }

            if (!baseType.IsGenericTypeDefinition)
            {
                return false;
            }

            if (baseType.IsInterface)
            {
                foreach (Type implemented in type.GetInterfaces())
                {
                    if (implemented.IsGenericType && implemented.GetGenericTypeDefinition() == baseType)
                    {
                        return true;
                    }
                }
                return false;
            }

            for (Type current = type; current != null; current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == baseType)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
