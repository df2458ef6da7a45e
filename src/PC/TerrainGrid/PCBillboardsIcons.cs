/*
 * Holds, as one editor-created asset, the sprites shown on map billboards, and picks the quest
 * marker sprite for a given marker type.
 */
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.TerrainGrid
{
    [CreateAssetMenu(fileName = "BillboardIcons", menuName = "PC/VisualDefinitions/BillboardIcons")]
    public class PCBillboardsIcons : VMSerializableScriptableObject
    {
        public Sprite SickCitizenIcon;
        public Sprite ManagingCollectionAreaIcon;
        public Sprite DefaultDeconstructionIcon;
        public Sprite ResourceGatheringWorkforceIcon;
        public Sprite DerelictResourceGatheringWorkforceIcon;
        public Sprite PointOfInterestIcon;
        public Sprite PointOfInterestQuestIcon;
        public Sprite RepeatableIcon;
        public Sprite ApproachingIcon;
        public Sprite TransmissionReady;
        public Sprite QuestMarkerBuildIcon;
        public Sprite QuestMarkerScavengeIcon;
        public Sprite QuestMarkerApproachIcon;
        public Sprite QuestMarkerTalkIcon;
        public Sprite QuestMarkerWorkIcon;
        public Sprite BuildingWorkforceStoppedIcon;
        public Sprite DepositLockedForScavengeIcon;
        
        /// <summary>
        /// Build, Scavenge, Approach, Talk and Work each return their own quest marker sprite. Any
        /// other marker type falls back to PointOfInterestQuestIcon rather than returning null.
        /// </summary>
        public Sprite GetQuestMarkerIconBasedOnMarkerType(PCQuestsLocationController.MarkerType markerType)
        {
            switch (markerType)
            {
                case PCQuestsLocationController.MarkerType.Build:
                    return QuestMarkerBuildIcon;
                case PCQuestsLocationController.MarkerType.Scavenge:
                    return QuestMarkerScavengeIcon;
                case PCQuestsLocationController.MarkerType.Approach:
                    return QuestMarkerApproachIcon;
                case PCQuestsLocationController.MarkerType.Talk:
                    return QuestMarkerTalkIcon;
                case PCQuestsLocationController.MarkerType.Work:
                    return QuestMarkerWorkIcon;
                default:
                    return PointOfInterestQuestIcon;
            }
        }
    }
}
