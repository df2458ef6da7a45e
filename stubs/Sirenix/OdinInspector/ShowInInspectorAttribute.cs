// Stand-in for Odin Inspector's ShowInInspector attribute (Sirenix.OdinInspector): an editor hint with no runtime effect.
using System;

namespace Sirenix.OdinInspector
{
    public sealed class ShowInInspectorAttribute : Attribute
    {
    }
}
