/*
 * Manager that owns the preset-details asset set. It lists the set for the asset system, refreshes
 * it from worksheets and hands it to the runtime state, which builds the preset instances. Its
 * static converter turns a preset ideology tuple into the tribe-data tuple that
 * PCCitizenTribePresetDetails passes to its ideology manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;


namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenTribePresetDetailsManager", menuName = "PC/Citizens/Tribes/PCCitizenTribePresetDetailsManager")]
    public class PCCitizenTribePresetDetailsManager : PCManagerWithState<PCCitizenTribePresetDetailsManagerState>, IModableManager
    {
    	//--------------------
    	//---- References ----
    	//--------------------

        /// <summary>
        /// Column is labeled CitizenTribePresetDetailsAssetSet
        /// </summary>
        
        [SerializeField]
        private PCCitizenTribePresetDetailsAssetSet CitizenTribePresetDetailsAssetSet;


        public PCCitizenTribePresetDetailsAssetSet CitizenTribePresetDetailsSet => CitizenTribePresetDetailsAssetSet;

        // ----------------------------------
        // ---- MonoBehaviour Definition ----
        // ----------------------------------

        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>()
            {
            	CitizenTribePresetDetailsAssetSet,
            };
        }

        /// <summary>
        /// Builds the runtime presets from the set; the state appends to its lists on each call, so
        /// calling this twice would duplicate every preset.
        /// </summary>
        public void Initialize() => RuntimeState.Initialize(CitizenTribePresetDetailsAssetSet);
        public static PCDataCitizenTribesTuple.IdeologiesTuple ConvertIdeologyTuple(PCDataCitizenTribePresetDetailsTuple.IdeologiesTuple inputTuple)
        {

            // The tribe tuple is built from a string array, so Item2 is turned into text; for
            // example, an Item2 of 3 becomes "3".
            return new PCDataCitizenTribesTuple.IdeologiesTuple(new string[]
            {
                inputTuple.Item1,
                inputTuple.Item2.ToString()
            });
        }

        // ---------------------------
        // ---- Class Definition -----
        // ---------------------------

        public void Refresh() =>
            RefreshAssetSet(GetDefaultRefreshTuple(CitizenTribePresetDetailsAssetSet.Data.WorksheetName));

        /// <summary>
        /// Refreshes only when the set exists and ShouldRefreshAssetSet matches its worksheet name
        /// among the given files, using the additive flag from that match; the log runs only on
        /// success.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (CitizenTribePresetDetailsAssetSet
                && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CitizenTribePresetDetailsAssetSet.Data.WorksheetName,
                    out var isAdditive)
                && CitizenTribePresetDetailsAssetSet.RefreshDataSetWithAssets(null, null, isAdditive))
            {
                Debug.Log("Refresh successful!!!");
            }
        }
    }
}
