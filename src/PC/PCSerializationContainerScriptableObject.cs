/*
 * Declares no members beyond those of VMSerializableScriptableObject.
 */
using IXRANEX;

namespace PC
{
	public class PCSerializationContainerScriptableObject : VMSerializableScriptableObject
	{
	}
}
