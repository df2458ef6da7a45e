// Stand-in for the Unity engine's LayerMask (UnityEngine): a bit mask of layers, convertible to and from int.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int mask)
        {
            LayerMask layerMask = new LayerMask();
            layerMask.m_Mask = mask;
            return layerMask;
        }
    }
}
