// Stand-in for Odin Inspector's DictionaryDrawerSettings attribute (Sirenix.OdinInspector): keeps the key and value labels of a dictionary field.
using System;

namespace Sirenix.OdinInspector
{
    public sealed class DictionaryDrawerSettingsAttribute : Attribute
    {
        public string KeyLabel { get; set; }

        public string ValueLabel { get; set; }
    }
}
