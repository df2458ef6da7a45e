/*
 * Runtime store of preset details. Initialize creates one instance per asset and adds it to both
 * the all list and the available list. PullOutPresetDetails draws a random available preset of a
 * given ideology combination and removes it. A preset repeats only after every preset of that
 * combination has been drawn, when the available list is refilled from the all list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;


namespace PC.Citizens
{
    public class PCCitizenTribePresetDetailsManagerState : VMSerializableScriptableObject
    {
        [SerializeField]
        private List<PCCitizenTribePresetDetails> AllTribePresetDetails = new List<PCCitizenTribePresetDetails>();

        [SerializeField]
        private List<PCCitizenTribePresetDetails> AvailableTribePresetDetails = new List<PCCitizenTribePresetDetails>();


        public void Initialize(PCCitizenTribePresetDetailsAssetSet actorsSet)
        {
            foreach (var presetDetailsAsset in actorsSet.GetAssets())
            {
                var presetDetails = GenericFactory.Create<PCCitizenTribePresetDetails>(this, nameof(PCCitizenTribePresetDetails));
                presetDetails.Initialize(presetDetailsAsset);

                AllTribePresetDetails.Add(presetDetails);
                AvailableTribePresetDetails.Add(presetDetails);
            }
        }
        public override void OnDestroy()
        {
            base.OnDestroy();

            AllTribePresetDetails?.Clear();
            AllTribePresetDetails = null;
            AvailableTribePresetDetails?.Clear();
            AvailableTribePresetDetails = null;
        }

        public PCCitizenTribePresetDetails PullOutPresetDetails(EIdeologyCombinationType type)
        {
            // refill available presets if run out
            if (AvailableTribePresetDetails.FindAll(presetDetails => presetDetails.TribeIdeologyManager.IdeologyCombination == type).ToList().Count == 0)
            {
                // The refill adds back only presets of the requested combination and leaves other
                // combinations alone; for example, once both presets of a type are drawn, both
                // become available again.
                AvailableTribePresetDetails.AddRange(AllTribePresetDetails.FindAll(presetDetails => presetDetails.TribeIdeologyManager.IdeologyCombination == type));
            }
            
            // get random preset
            var randomizedPresetDetails = AvailableTribePresetDetails.FindAll(presetDetails => presetDetails.TribeIdeologyManager.IdeologyCombination == type).ToList().GetRandomElement();
            // When no preset of the type exists at all, the error is logged and null is returned.
            if (randomizedPresetDetails == null)
            {
                Debug.LogError($"There is not preset details for ideology [{type}] defined.");
            }
            
            // remove from available presets
            AvailableTribePresetDetails.Remove(randomizedPresetDetails);

            return randomizedPresetDetails;
        }
    }
}
