/*
 * Reads a nullable calculated storage capacity and accepts an updated value.
 */
namespace PC
{
	public interface IResourceStorageCalculator
	{
		PCStorageCapacityStruct? GetCalculatedStorageCapacity();

		void UpdateCalculatedStorageCapacity(PCStorageCapacityStruct calculatedStorageCapacity);
	}
}
