// Stand-in for the Unity engine's Component (UnityEngine): a part attached to a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject OwnerObject;

        internal void Attach(GameObject owner)
        {
            OwnerObject = owner;
        }

        public GameObject gameObject
        {
            get { return OwnerObject; }
        }

        public Transform transform
        {
            get { return ReferenceEquals(OwnerObject, null) ? null : OwnerObject.transform; }
        }

        public string tag
        {
            get { return OwnerObject.tag; }
            set { OwnerObject.tag = value; }
        }

        /// <summary>
        /// Unity's Component also has GetComponents, TryGetComponent and CompareTag, which this
        /// stub does not have.
        /// </summary>
        public T GetComponent<T>()
        {
            return OwnerObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return OwnerObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return OwnerObject.GetComponentsInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return OwnerObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return OwnerObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            Lifecycle.DestroyComponent(this);
        }
    }
}
