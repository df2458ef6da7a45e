// Stand-in for ModestTree's debug formatting helpers (Zenject's utility library).
using System;
using System.Text;

namespace ModestTree
{
    public static class MiscExtensions
    {
        /// <summary>
        /// Names every method in the delegate's invocation list as Type.Method.
        /// </summary>
        public static string ToDebugString(this Delegate action)
        {
            if (action == null)
            {
                return "null";
            }

            StringBuilder builder = new StringBuilder();
            foreach (Delegate single in action.GetInvocationList())
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                Type declaringType = single.Method.DeclaringType;
                builder.Append(declaringType != null ? declaringType.Name + "." : string.Empty);
                builder.Append(single.Method.Name);
            }

            return builder.ToString();
        }
    }
}
