/*
 * Registers working zones for initialization and unregisters them again.
 */
namespace PC.WorkingZones
{
	public interface IWorkingZoneInitializator
	{
		void RegisterToInitialize(IWorkingZone workingZone);
		void UnregisterFromInitialize(IWorkingZone workingZone);
	}
}
