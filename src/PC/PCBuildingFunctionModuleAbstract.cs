/*
 * Base for modules attached to a building function. Initialize binds the module to its root and
 * subscribes virtual hooks to the root's activate, deactivate, pause, unpause and cluster events,
 * which subclasses override. When the root is disposed, the module destroys itself immediately.
 * OnDestroy then runs OnDestroying and removes every subscription that Initialize added. Status is
 * stored as an int index into GetAvailableStatuses, and setting it through the property raises a
 * change event.
 */
using System;
using System.Linq;
using PC;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public abstract class PCBuildingFunctionModuleAbstract : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCBuildingFunctionAbstract RootFunction { get; private set; }
        
        public event Action<PCBuildingFunctionModuleAbstract> EventNonSerializedModuleStatusChanged;
        /// <summary>
        /// Serialized backing value; assigning the field directly, including during
        /// deserialization, raises no event.
        /// </summary>
        [SerializeField][HideInInspector]
        protected int _CurrentModuleStatus;
        
        [HideInInspector]
        public int CurrentModuleStatus
        {
            get { return _CurrentModuleStatus; }
            // Raises the event on every set, even when the value is unchanged.
            protected set
            {
                _CurrentModuleStatus = value;
                EventNonSerializedModuleStatusChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Subclasses override this to name their statuses; the status int indexes into this array.
        /// </summary>
        public virtual string[] GetAvailableStatuses()
        {
            return null;
        }

        public virtual string GetCurrentStatusName()
        {
            // An index past the end of the array gives null instead of throwing.
            return GetAvailableStatuses().ElementAtOrDefault(_CurrentModuleStatus);
        }

        public virtual void Initialize(PCBuildingFunctionAbstract rootFunction)
        {
            RootFunction = rootFunction;

            rootFunction.EventActivated += OnActivated;
            rootFunction.EventDeactivated += OnDeactivated;
            rootFunction.EventPaused += OnPaused;
            rootFunction.EventUnpaused += OnUnpaused;
            rootFunction.EventSetCluster += OnSetCluster;
            
            rootFunction.AddOnDisposedListener(OnRootDisposedCallback);
        }

        protected virtual void OnActivated()
        {
            
        }

        protected virtual void OnDeactivated()
        {
            
        }

        protected virtual void OnPaused()
        {
            
        }

        protected virtual void OnUnpaused()
        {
            
        }

        protected virtual void OnDestroying()
        {
            
        }
        
        protected virtual void OnSetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            
        }

        /// <summary>
        /// Destroying immediately makes OnDestroy run now and detach from the root's events.
        /// </summary>
        private void OnRootDisposedCallback(IDisposableInstance disposableInstance)
        {
            DestroyImmediate(this);
        }

        public override void OnDestroy()
        {
            // Cleanup runs only when the game controller permits it, but base.OnDestroy is always
            // called.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                OnDestroying();
                
                // Unity's bool check treats a destroyed root as false, which skips unsubscribing
                // from it.
                if (RootFunction)
                {

                    RootFunction.EventActivated          -= OnActivated;
                    RootFunction.EventDeactivated        -= OnDeactivated;
                    RootFunction.EventPaused             -= OnPaused;
                    RootFunction.EventUnpaused           -= OnUnpaused;
                    RootFunction.EventSetCluster         -= OnSetCluster;
        
                    RootFunction.RemoveOnDisposedListener(OnRootDisposedCallback);   
                }
                
            }
            
            base.OnDestroy();
        }
    }
}
