// Stand-in for the Unity engine's SerializeField (UnityEngine): marks a private field as serialized (Instantiate copies it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Event)]
    public sealed class SerializeField : Attribute
    {
    }
}
