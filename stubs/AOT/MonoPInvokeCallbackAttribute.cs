// Stand-in for the Unity engine's MonoPInvokeCallbackAttribute (AOT): marks a static method that is handed to native code as a callback.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
