// Stand-in for the Unity engine's CreateAssetMenuAttribute (UnityEngine): editor menu entry for an asset type, no effect at run time.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }

        public string fileName { get; set; }

        public int order { get; set; }
    }
}
