/*
 * The three work phases; Rest comes first and so is the default value.
 */
namespace PC
{
	public enum EWorkPhase
	{
		Rest,
		Work,
		Leisure
	}
}
