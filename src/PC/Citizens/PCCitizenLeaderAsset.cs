/*
 * Unity asset for one citizen leader: a data row plus a quest manager reference.
 */
using PC.Quests;
using UnityEngine;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenLeader", menuName = "PC/CitizenLeader")]
    public class PCCitizenLeaderAsset : IXRANEX.VMAsset<PCDataCitizenLeadersTuple>
    {
        [SerializeField]
        public PCQuestManager QuestManager { get; private set; }
    }
}
