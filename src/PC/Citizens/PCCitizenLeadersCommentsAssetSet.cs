/*
 * Declares the asset set type that binds leader comment assets to their data sheet and row tuple
 * and can be created from the editor menu; it adds no members.
 */
using IXRANEX;
using UnityEngine;
using UnityEngine.Serialization;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenLeadersCommentsAssetSet", menuName = "PC/Assets/" + nameof(PCCitizenLeadersCommentsAssetSet))]
    public class PCCitizenLeadersCommentsAssetSet : VMAssetSet<
        PCCitizenLeaderCommentAsset, 
        PCDataCitizenLeadersCommentsSheet,
        PCDataCitizenLeadersCommentsTuple>
    {
    }
}
