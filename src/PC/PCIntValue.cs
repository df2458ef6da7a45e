/*
 * Serializable int asset whose setter raises the attached changed event with the new value on
 * every assignment, even when the value is unchanged.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCIntValue : VMSerializableScriptableObject
    {
        [SerializeField]
        private int _Value;

        public PCIntChangedEvent ChangedEvent;

        public int Value
        {
            get { return _Value; }
            set
            {
                _Value = value;

                if (ChangedEvent != null)
                {
                    ChangedEvent.Raise(_Value);
                }
            }
        }
    }
}
