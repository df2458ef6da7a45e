// Stand-in for Odin Serializer's OdinSerialize attribute (Sirenix.Serialization): marks a field or property for Odin serialization.
using System;

namespace Sirenix.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OdinSerializeAttribute : Attribute
    {
    }
}
