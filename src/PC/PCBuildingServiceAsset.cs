/*
 * Adds an icon sprite to a building service's data asset.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
	public class PCBuildingServiceAsset : VMAsset<PCDataBuildingServicesTuple>
    {
        public Sprite Icon;
    }
}
