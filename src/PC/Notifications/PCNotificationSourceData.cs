/*
 * Carries the context a notification points back to and turns it into a click action. That context
 * can be a structure, grid tile, cluster, tribe, relation, status category, law, resource, an
 * integer, or a set of strings. Callers fill the public fields directly or through SetSource,
 * which dispatches on runtime type. RebuildGoToLocationAction picks, by notification type, which
 * field the action needs. It returns a closure that focuses or opens that object, or null when the
 * field is unset or the type is not handled.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Hyperlinks;
using PC.Laws;
using PC.TerrainGrid;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Notifications {
    public class PCNotificationSourceData : VMSerializableScriptableObject {

        /// <summary>
        /// Filled by Zenject injection. The hyperlink actions built below use it only when invoked,
        /// so injection must have happened by then.
        /// </summary>
        [Inject]
        private PCHyperlinkManager HyperlinkManager;
        
        public PCCitizenStatusCategoryAsset StatusCategory;

        public PCStructureInstance StructureInstance;
        public PCTerrainGridTile GridTile;

        public PCCitizenTribe Tribe;
        public PCCitizenTribeRelation Relation;
        public PCCluster Cluster;

        public PCLaw Law;
        public PCResource Resource;
        public int IntValue;

        /// <summary>
        /// A set, so repeated strings are stored once.
        /// </summary>
        public HashSet<string> StringElements = new HashSet<string>();

        public void SetSource(object source) {
            // Sources of any other type are ignored without error; a single string and a string
            // sequence both add to StringElements rather than replacing it.
            switch (source) {
                case PCResource resource:
                    Resource = resource;
                    break;
                case PCLaw law:
                    Law = law;
                    break;
                case string text:
                    StringElements.Add(text);
                    break;
                case IEnumerable<string> strings:
                    StringElements.AddRange(strings);
                    break;
            }
        }

        /// <summary>
        /// Each closure captures this instance rather than a copy of the field, so it uses whatever
        /// the field holds when invoked, not when built.
        /// </summary>
        public Action RebuildGoToLocationAction(ENotificationType notificationType) {
            switch (notificationType) {
                case ENotificationType.CitizenDeath:
                case ENotificationType.ExpeditionFail:
                case ENotificationType.DepositCleared:
                case ENotificationType.OverworkedMagazines:
                case ENotificationType.IdleScavengerCamp:
                case ENotificationType.IdleBuilding:
                case ENotificationType.BuildingAccessibilityChange:
                case ENotificationType.TokenAcquired:
                case ENotificationType.TokenExecuted:
                case ENotificationType.TokenNotExecuted:
                case ENotificationType.BuildingConstructed:
                case ENotificationType.CampArrived:
                case ENotificationType.RangeProductionRunningOut:
                case ENotificationType.RangeProductionEmpty:
                case ENotificationType.RangeProductionAlmostEmpty:
                case ENotificationType.LongPathFromResidence:
				case ENotificationType.FarFromWarehouse:
                    // Checked when building: if the structure is missing, the case breaks and the
                    // method returns null, leaving the notification without a location action.
                    if (StructureInstance) {
                        return () => { StructureInstance.RequestSelfFocus(true); };
                    }

                    break;
                case ENotificationType.SicknessInDistrict:
                case ENotificationType.CrimeCrisis:
                case ENotificationType.CrimeReport:
                case ENotificationType.NewPeopleJoined:
                case ENotificationType.CitizenHealed:
                case ENotificationType.CitizenInfected:
                case ENotificationType.NewCluster:
                case ENotificationType.TravelersTransferEnded:
                    if (Cluster) {
                        return () => { Cluster.RequestClusterViewAndSelfFocus(); };
                    }

                    break;
                case ENotificationType.TribeReadyToUpgrade:
                case ENotificationType.TribeJoined:
                    if (Tribe) {
                        return () => { Tribe.ShowInTribePanel(); };
                    }

                    break;
                case ENotificationType.UnrestCrisis:
                    // Opens the tribe panel through the hyperlink manager by tribe ID, unlike the
                    // tribe cases above, which call the tribe directly.
                    if (Tribe)
                    {
                        return () => { HyperlinkManager.RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination.TribePanel, PCDataHyperlinksTuple.EChildDestination.Category, Tribe.GetId()); };
                    }
                    break;
                case ENotificationType.NeedCrisis:
                case ENotificationType.StatusCategoryDemand:
                    if (StatusCategory) {
                        return () => { HyperlinkManager.RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination.FilterView, PCDataHyperlinksTuple.EChildDestination.Category, StatusCategory.Data.ID); };
                    }

                    break;
                case ENotificationType.RelationshipLevelChange:
                case ENotificationType.RelationshipValueChange:
                case ENotificationType.RelationsCrisis:
                case ENotificationType.RelationshipNormalization:
                    if (Relation) {
                        return () => { Relation.ShowInRelationshipPanel(); };
                    }
                    break;
                case ENotificationType.LawResourcesEnded:
				case ENotificationType.LawInstantEnded:
                    if (Law) {
                        return () => { HyperlinkManager.RequestCustomHyperlinkActivation(PCDataHyperlinksTuple.EDestination.LawTree, PCDataHyperlinksTuple.EChildDestination.Node, Law.GetId()); };
                    }
                    break;
                
                case ENotificationType.EventMarkerAppeared:
                case ENotificationType.EventMarkerDisappeared:
                    // Falls back from structure to cluster to grid tile, using the first one set;
                    // the structure here is focused with false, unlike the structure cases above.
                    if (StructureInstance) {
                        return () => { StructureInstance.RequestSelfFocus(false); };
                    }
                    else if (Cluster) {
                        return () => { Cluster.RequestClusterViewAndSelfFocus(); };
                    }
                    else if(GridTile != null) {
                        return () => { GridTile.RequestFocusOnLocation(); };
                    }

                    break;
            }
            // Unhandled notification types also end here.
            return null;
        }
    }
}
