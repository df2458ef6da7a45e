
/*
 * Declares a lookup of the DayPhaseStartInfo for a given work phase.
 */
namespace PC.Citizens
{
	public interface IWorkingPhaseHandler
	{
		DayPhaseStartInfo GetDayPhaseStartInfo(EWorkPhase workPhase);
	}
}
