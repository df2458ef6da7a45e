/*
 * Collects quest assets together with their quest sheet and row types.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Quests
{
    [CreateAssetMenu(fileName = "_PCQuestAssetSet", menuName = "PC/Quests/QuestAssetSet")]
    public class PCQuestAssetSet : VMAssetSet<PCQuestAsset, PCDataQuestsSheet, PCDataQuestsTuple>
    {
    }
}
