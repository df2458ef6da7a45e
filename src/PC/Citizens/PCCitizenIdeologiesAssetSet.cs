/*
 * Editor-creatable asset set for citizen ideology assets, typed over the ideology sheet and its
 * tuple data.
 */
using UnityEngine;
using IXRANEX;
namespace PC.Citizens
{
	[CreateAssetMenu(fileName = "PCCitizenIdeologiesAssetSet", menuName = "PC/Assets/PCCitizenIdeologiesAssetSet")]
	public class PCCitizenIdeologiesAssetSet : VMAssetSet<PCCitizenIdeologyAsset, PCDataCitizenIdeologiesSheet, PCDataCitizenIdeologiesTuple>
	{
	}
}
