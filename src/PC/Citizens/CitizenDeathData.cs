/*
 * Stores a death cause id and tick time, assigned only in the constructor.
 */
using System;
using UnityEngine;

namespace PC.Citizens
{
    [Serializable]
    public class CitizenDeathData
    {
        /// <summary>
        /// The field: target lets Unity serialize the auto-property's backing field despite the
        /// private setter.
        /// </summary>
        [field: SerializeField]
        public string DeathCauseId { get; private set; }

        [field: SerializeField]
        public int DeathTimeInTicks { get; private set; }

        public CitizenDeathData(string deathCauseId, int deathTimeInTicks)
        {
            DeathCauseId = deathCauseId;
            DeathTimeInTicks = deathTimeInTicks;
        }
    }
}
