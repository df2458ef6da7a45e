using UnityEngine;
using IXRANEX;

namespace PC
{
    /// <summary>
    /// Serializable scriptable object for a float value.
    /// </summary>
    public class PCFloatValue : VMSerializableScriptableObject
    {
        [SerializeField]
        private float _Value;

        public float Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }
}
