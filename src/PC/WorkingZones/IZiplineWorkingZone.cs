/*
 * Zipline zone set up in three steps from a structure, giving a standing position near the
 * zipline.
 */
using UnityEngine;

namespace PC.WorkingZones
{
	public interface IZiplineWorkingZone
	{
		void PreInitialize(PCStructureInstance structureInstance);

		void Initialize();

		void LateInitialize();

		PCStructureInstance GetStructureInstance();

		void RemoveWorkingZone();

		Vector3 GetPositionToStandNearTheZipline();
	}
}
