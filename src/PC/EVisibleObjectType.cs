/*
 * Visible object kinds, structure or resource deposit; Unknown is the default value.
 */
namespace PC
{
	public enum EVisibleObjectType
	{
		Unknown,
		Structure,
		ResourceDeposit
	}
}
