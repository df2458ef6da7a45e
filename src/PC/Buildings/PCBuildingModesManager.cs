/*
 * Declares the asset-set type that holds building-mode assets loaded from a data sheet. It also
 * declares the manager that owns that set and its serialized state. The manager initializes the
 * state, which creates the mode instances, and then late-initializes it. It forwards lock and
 * activity notifications from mode instances to the state's events. For mod support it exposes the
 * asset set and can reload it from its worksheet.
 */
using UnityEngine;

namespace PC.Buildings
{
    [CreateAssetMenu(fileName = "PCBuildingModeAssetSet", menuName = "PC/Assets/PCBuildingModeAssetSet")]
    public class PCBuildingModesAssetSet : IXRANEX.VMAssetSet<PCBuildingModeAsset, PCDataBuildingsModesSheet, PCDataBuildingsModesTuple> { };


    [CreateAssetMenu(fileName = "PCBuildingModesManager", menuName = "PC/Buildings/PCBuildingModesManager")]
    public class PCBuildingModesManager : PCManagerWithState<PCBuildingModesManagerState>, IModableManager
    {
        [SerializeField] public PCBuildingModesAssetSet BuildingModesAssetSet { get; private set; }

        /// <summary>
        /// The state's Initialize creates one instance per mode asset, so this must run before
        /// LateInitialize.
        /// </summary>
        public void Initialize(IXRANEX.VMScriptableObject parent)
        {
            SetParent(parent);

            GetState().Initialize(this);
        }

        public void LateInitialize()
        {
            GetState().LateInitialize();
        }

        /// <summary>
        /// Mode instances call these Notify methods; subscribers listen on the state's events
        /// rather than on the manager.
        /// </summary>
        public void NotifyBuildingModeLockChanged(PCBuildingModeInstance mode)
        {
            RuntimeState.InvokeEventBuildingModeLockChanged(mode);
        }

        public void NotifyModeActivityChangedInBuilding(PCBuildingModeInstance mode, PCBuildingInstance buildingInstance)
        {
            RuntimeState.InvokeEventModeActivityChangedInBuilding(mode, buildingInstance);
        }
        
        public void NotifyModeActivityChangedInCommunity(PCBuildingModeInstance mode, bool activate)
        {
            RuntimeState.InvokeEventModeActivityChangedInCommunity(mode, activate);
        }

        #region -- MODS --
        public override System.Collections.Generic.List<IXRANEX.VMAbstractAssetSet> GetAssetSets()
        {
            return new System.Collections.Generic.List<IXRANEX.VMAbstractAssetSet>() { BuildingModesAssetSet };
        }
        public void RefreshModes()
        {
            // Builds the refresh request from the asset set's own worksheet name only.
            RefreshAssetSet(GetDefaultRefreshTuple(new string[] { BuildingModesAssetSet.Data.WorksheetName }));
        }

        public void RefreshAssetSet(System.Collections.Generic.List<System.Tuple<string, bool>> fileNamesWithIsAdditive) 
        {
            // Each check short-circuits the next: nothing happens without an asset set or when the
            // worksheet is not among the given names. The additive flag comes from
            // ShouldRefreshAssetSet, and the log line appears only when the set reports a
            // successful refresh.
            if (BuildingModesAssetSet
                && ShouldRefreshAssetSet(fileNamesWithIsAdditive, BuildingModesAssetSet.Data.WorksheetName, out bool isAdditive)
                && BuildingModesAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
            {
                Debug.Log($"PCBuildingModesManager.RefreshModes: Refresh successful!!!");
            }
        }
        #endregion
    }
}
