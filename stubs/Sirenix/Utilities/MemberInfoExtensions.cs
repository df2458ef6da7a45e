// Stand-in for Odin's member helpers (Sirenix.Utilities.MemberInfoExtensions): HasAttribute.
using System;
using System.Reflection;

namespace Sirenix.Utilities
{
    public static class MemberInfoExtensions
    {
        /// <summary>
        /// True when the member (field, property, type...) carries an attribute of type T;
        /// inherit also looks at the attributes it inherits.
        /// </summary>
        public static bool HasAttribute<T>(this MemberInfo member, bool inherit = false) where T : Attribute
        {
            return member.IsDefined(typeof(T), inherit);
        }
    }
}
