// Stand-in for Odin Inspector's Button attribute (Sirenix.OdinInspector): marks a method as an inspector button; an editor hint with no runtime effect.
using System;

namespace Sirenix.OdinInspector
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ButtonAttribute : Attribute
    {
        public ButtonAttribute(ButtonSizes size)
        {
        }

        public ButtonAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
