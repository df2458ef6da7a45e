// Stand-in for the Unity engine's ScriptableObject (UnityEngine): an in-memory data asset; CreateInstance calls Awake then OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool IsEnabledNotified;

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            SerializedDefaults.Fill(instance);
            Lifecycle.AwakeScriptableObject(instance);
            return instance;
        }

        internal override void DestroyNow()
        {
            Lifecycle.DestroyScriptableObject(this);
        }
    }
}
