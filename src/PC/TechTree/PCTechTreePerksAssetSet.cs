/*
 * Defines the editor-creatable set of tech-tree perk assets, plus eleven serialized slots that
 * name particular perk assets. PCTechTreeState reads each slot's data ID to look up the matching
 * runtime perk through the manager.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTree
{
	[CreateAssetMenu(fileName = "PCTechTreePerksAssetSet", menuName = "PC/Assets/TechTree/PerksAssetSet")]
	public class PCTechTreePerksAssetSet : VMAssetSet<PCTechTreePerkAsset, PCDataTechTreePerksSheet, PCDataTechTreePerksTuple>
	{
		/// <summary>
		/// Every slot must be assigned, because PCTechTreeState.Initialize reads Data from each one
		/// without a null check.
		/// </summary>
		[field: SerializeField] public PCTechTreePerkAsset ScavengerCampToWarehouse { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ScavengerCampWater { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ScavengerCampSpeed { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ScavengerSwimming { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset FloatingCamp { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset Sonar { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset DivingEquipment { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ScavengerClimbing { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ScavengerCampClimbing { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset QuestKeyPass { get; private set; }
		[field: SerializeField] public PCTechTreePerkAsset ShallowWaterRoad { get; private set; }
	}
}
