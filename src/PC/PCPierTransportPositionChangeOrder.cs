/*
 * Position change order for a pier transport. It holds the citizens being moved and a reference
 * back to the transport instance that issued it.
 */
using System.Collections.Generic;
using PC.Citizens;
using PC.Comments;
using UnityEngine;
using PC.Positions;

namespace PC
{
    public class PCPierTransportPositionChangeOrder : PCAbstractPositionChangeOrder
    {
        [field: UnityEngine.SerializeField]
        public List<PCCitizen> TransferredCitizens { get; private set; }
        
        [field: UnityEngine.SerializeField]
        public PCPierTransportInstance PierTransportInstance { get; private set; }

        /// <summary>
        /// Copies into a new list, so later changes to the caller's list don't alter the recorded
        /// passengers.
        /// </summary>
        public void SetTransferredCitizens(List<PCCitizen> transferredCitizens)
        {
            TransferredCitizens = new List<PCCitizen>(transferredCitizens);
        }
        public void SetPierTransportInstance(PCPierTransportInstance pierTransportInstance)
        {
            PierTransportInstance = pierTransportInstance;
        }
    }
}
