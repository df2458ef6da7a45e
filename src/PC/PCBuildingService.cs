/*
 * Wraps a building service asset, exposing its icon and whether its data marks it as a citizen
 * service.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{

    public class PCBuildingService : VMAssetInstance<PCBuildingServiceAsset, PCDataBuildingServicesTuple, PCBuildingService>
    {

        /// <summary>
        /// Names are turned into strings to look up services by name.
        /// </summary>
        public enum ServiceType
        {
            Community = 1,
            Hygiene,
            Electricity,
            MedicalCare,
            Safety
        }

        public Sprite GetIcon() => Asset.Icon;

        public bool IsCitizenService()
        {
            return Asset.Data.CitizenService;
        }
    }

}
