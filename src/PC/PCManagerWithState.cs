/*
 * Base for managers that own one runtime state object. PreInitialize stores this manager as the
 * static instance and creates the state through GenericFactory, after which GetState returns it.
 * Subclasses list their asset sets by overriding GetAssetSets, and the refresh helpers track which
 * named sets to reload and whether additively.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using IXRANEX;

namespace PC
{
    public abstract class PCManagerWithState<TRuntimeState> : VMSerializableScriptableObject where TRuntimeState : VMSerializableScriptableObject
    {
        /// <summary>
        /// C# keeps a separate static field per closed generic type, so each TRuntimeState has its
        /// own instance, replaced by the latest PreInitialize.
        /// </summary>
        protected static PCManagerWithState<TRuntimeState> _Instance;
        public static PCManagerWithState<TRuntimeState> Instance => _Instance;

        protected TRuntimeState RuntimeState;
        
        public virtual TRuntimeState PreInitialize()
        {
            _Instance = this;
            RuntimeState = GenericFactory.Create<TRuntimeState>(this);
            return RuntimeState;
        }

        public VMAbstractAssetSet GetAssetSet(string assetName)
        {
            foreach (VMAbstractAssetSet assetSet in GetAssetSets())
            {
                // Returns the first set whose worksheet name matches exactly, or null when none
                // does, as always with the base empty list.
                if (assetName != assetSet.GetWorksheetName()) continue;
                return assetSet;
            }

            return null;
        }

        public virtual List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>();
        }
        
        public TRuntimeState GetState()
        {
            return RuntimeState;
        }

        protected List<System.Tuple<string, bool>> GetDefaultRefreshTuple(params string[] names)
        {
            List<System.Tuple<string, bool>> result = new List<System.Tuple<string, bool>>();

            foreach (string fileName in names)
            {
                result.Add(new System.Tuple<string, bool>(fileName, false));
            }
            
            return result;
        }
        
        protected bool ShouldRefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive, string name, out bool isAdditive)
        {
            isAdditive = false;
            
            // The first tuple with the name wins; with no match isAdditive stays false.
            System.Tuple<string, bool> refreshTuple = fileNamesWithIsAdditive.Find((tuple) => tuple.Item1 == name);
            if (refreshTuple == null)
            {
                return false;
            }

            isAdditive = refreshTuple.Item2;
            return true;
        }
    }
}
