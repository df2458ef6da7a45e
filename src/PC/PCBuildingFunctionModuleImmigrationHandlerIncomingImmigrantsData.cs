/*
 * Holds one incoming immigrant group: its tribe, size category, citizen count and resource set.
 */
using PC.Citizens;
using UnityEngine;

namespace PC
{
	public class PCBuildingFunctionModuleImmigrationHandlerIncomingImmigrantsData : IXRANEX.VMSerializableScriptableObject
	{
		[field: SerializeField] public PCDataDefaultsTuple.EImmigrantsGroup GroupSize { get; private set; }
		[field: SerializeField] public int CitizensCount { get; private set; }
		[field: SerializeField] public PCResourceSet Resources { get; private set; }
		[field: SerializeField] public PCCitizenTribe Tribe { get; private set; }

		public void Initialize(PCCitizenTribe tribe, PCDataDefaultsTuple.EImmigrantsGroup groupSize, int citizensCount, PCResourceSet resources)
		{
			Tribe = tribe;
			GroupSize = groupSize;
			CitizensCount = citizensCount;
			Resources = resources;
			// The resource set is reparented to this group object, which the immigration handler
			// destroys when a new search starts.
			Resources.SetParent(this);
		}
	}
}
