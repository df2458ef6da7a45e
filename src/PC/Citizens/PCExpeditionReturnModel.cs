/*
 * Plain data holder for an expedition's return: travellers grouped per tribe, workers, a resource
 * set, a destination district, a tokens controller, and which of three return outcomes applies.
 */
using System.Collections.Generic;
using PC.Tokens;

namespace PC.Citizens
{
    [IXRANEX.JsonIgnoreSerialization]
    public class PCExpeditionReturnModel
    {
        public enum EExpeditionReturnType
        {
            ReturnToRadio,
            UpgradeToStorage,
            UpgradeToStorageAndNewDistrict
        }
        /// <summary>
        /// Each entry pairs a tribe with its citizens; the tuple elements are unnamed, so code
        /// reads them as Item1 and Item2.
        /// </summary>
        public List<(PCCitizenTribe, List<PCCitizen>)> TravellersModel;
        public List<PCCitizen> WorkersModel;
        public PCResourceSet StandardResourceSet;
        public PCCluster DestinationDistrict;
        public PCTokensController TokensController;
        public EExpeditionReturnType ExpeditionReturnType;
    }
}
