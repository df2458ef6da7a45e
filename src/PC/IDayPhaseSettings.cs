
/*
 * Provides the labelled day phase settings through a single GetParameters call.
 */
namespace PC {
    public interface IDayPhaseSettings 
    {
        DayPhaseSettingsLabels GetParameters();
    }
}
