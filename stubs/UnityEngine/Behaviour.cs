// Stand-in for the Unity engine's Behaviour (UnityEngine): a component that can be enabled or disabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool EnabledFlag = true;

        public bool enabled
        {
            get { return EnabledFlag; }
            set
            {
                if (EnabledFlag == value)
                {
                    return;
                }
                EnabledFlag = value;
                Lifecycle.OnEnabledChanged(this);
            }
        }

        internal void SetEnabledSilently(bool value)
        {
            EnabledFlag = value;
        }

        public bool isActiveAndEnabled
        {
            get { return EnabledFlag && !IsDestroyed && !ReferenceEquals(OwnerObject, null) && OwnerObject.activeInHierarchy; }
        }
    }
}
