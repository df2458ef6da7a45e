/*
 * Reports the current rain status as a CurrentRainStatus value.
 */
namespace PC.Miniscripts
{
	public interface IWindStatus
	{
		CurrentRainStatus GetCurrentRainStatus();
	}
}
