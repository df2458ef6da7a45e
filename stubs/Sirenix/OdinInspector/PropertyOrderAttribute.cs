// Stand-in for Odin Inspector's PropertyOrder attribute (Sirenix.OdinInspector): an editor hint with no runtime effect.
using System;

namespace Sirenix.OdinInspector
{
    public sealed class PropertyOrderAttribute : Attribute
    {
        public PropertyOrderAttribute(float order)
        {
        }
    }
}
