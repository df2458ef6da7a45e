// Stand-in for Zenject's TypeValuePair: one typed extra argument handed to the container when it builds an object.
using System;

namespace Zenject
{
    public class TypeValuePair
    {
        public Type Type;
        public object Value;

        public TypeValuePair(Type type, object value)
        {
            Type = type;
            Value = value;
        }
    }
}
